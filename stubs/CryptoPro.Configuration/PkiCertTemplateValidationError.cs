// Stand-in for the outside library CryptoPro.Configuration (not available here): the outcome of checking a certificate template.
namespace CryptoPro.Configuration
{
    public enum PkiCertTemplateValidationError
    {
        NoError = 0,

        /// <summary>Нет имени шаблона.</summary>
        EmptyName = 1,

        /// <summary>Идентификатор шаблона - не OID.</summary>
        InvalidTemplateId = 2,

        /// <summary>Шаблон не ЦС без имени субъекта.</summary>
        NoSubjectName = 3,

        /// <summary>Период не больше нуля.</summary>
        InvalidPeriod = 4,

        /// <summary>Расширение с неверным OID или значением.</summary>
        InvalidExtension = 5,
    }
}
