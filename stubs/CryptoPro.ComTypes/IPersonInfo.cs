// Stand-in for the outside library CryptoPro.ComTypes (not available here): the COM view of a CA administrator (PersonInfo implements it).
namespace CryptoPro.ComTypes
{
    /// <summary>
    /// Сведения об администраторе ЦС, которые служба отдает клиентам.
    /// </summary>
    public interface IPersonInfo
    {
        /// <summary>Учетная запись в канонической форме ("КОМПЬЮТЕР\имя").</summary>
        string AccountName { get; }

        /// <summary>Описание (роль).</summary>
        string Description { get; }

        /// <summary>Первая строка общего имени (CN).</summary>
        string FullName { get; }

        /// <summary>Состояние: действует или приостановлен.</summary>
        PersonStatus PersonStatus { get; }
    }
}
