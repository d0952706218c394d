using CryptoPro.ComTypes;
using CryptoPro.Configuration;
using System.Security.Cryptography.X509Certificates;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Класс выполняет установку критичности расширения KeyUsage
    /// при condition = TrueAndCriticalExt.
    /// </summary>
    public class RequiredAuthKeyUsageCondition : RequiredKeyUsageExCondition
    {
        /// <summary>
        /// Создает новый экземпляр класса RequiredAuthKeyUsageCondition.
        /// </summary>
        /// <param name="certificate">
        /// Запрос, полученный от клиента.
        /// </param>
        /// <param name="requiredFlags">
        /// Запрашиваемые значения KeyUsage.
        /// </param>
        public RequiredAuthKeyUsageCondition(X509Certificate2 certificate, AuthorityKeyUsage requiredFlags)
            : base(certificate, Convert(requiredFlags))
        {
        }
        /// <summary>
        /// Создает новый экземпляр класса RequiredAuthKeyUsageCondition.
        /// </summary>
        /// <param name="actual">
        /// Фактические значения KeyUsage запроса, полученного от клиента.
        /// </param>
        /// <param name="requiredFlags">
        /// Запрашиваемые значения KeyUsage.
        /// </param>
        public RequiredAuthKeyUsageCondition(X509KeyUsageFlags actual, AuthorityKeyUsage requiredFlags)
            : base(actual, Convert(requiredFlags))
        {
        }
        /// <summary>
        /// Преобразует запрашиваемые флаги KeyUsage для расширения KeyUsage ЦС
        /// к типу System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.
        /// </summary>
        /// <param name="requaredFlags">
        /// Запрашиваемые значения KeyUsage.
        /// </param>
        /// <returns>
        /// Значения KeyUsage для сертификата.
        /// </returns>
        private static X509KeyUsageFlags Convert(AuthorityKeyUsage requaredFlags)
        {
            // Only CertSign and RevocationListSign are mapped; any other AuthorityKeyUsage bit is
            // dropped, and an empty input yields None.
            var x509KeyUsageFlags = X509KeyUsageFlags.None;

            // Each flag is tested on its own, so both set gives KeyCertSign | CrlSign.
            if (requaredFlags.HasFlag(AuthorityKeyUsage.CertSign))
            {
                x509KeyUsageFlags |= X509KeyUsageFlags.KeyCertSign;
            }
            if (requaredFlags.HasFlag(AuthorityKeyUsage.RevocationListSign))
            {
                x509KeyUsageFlags |= X509KeyUsageFlags.CrlSign;
            }

            return x509KeyUsageFlags;
        }
    }
}
