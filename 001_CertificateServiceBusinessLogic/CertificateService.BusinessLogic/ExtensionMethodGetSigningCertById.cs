namespace CertificateService.BusinessLogic
{
    using System;
    using System.Data.Objects;
    using System.Linq;
    using CertificateService.BusinessEntities;
    using CryptoPro.Native;

    /// <summary>
    /// Содержит статические методы расширения для репозитория сервиса сертификации.
    /// </summary>
    public static class ExtensionMethodGetSigningCertById
    {
        /// <summary>
        /// Кеширует оптимизированный план SQL-запроса для выбора сертификата лица, от имени которого издается сертификат, по его идентификатору.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, SigningCert> CompiledGetSigningCertById =
            CompiledQuery.Compile(
                (CertificateServiceRepository repository, Guid signingCertId) =>
                repository.SigningCerts.Where(n => n.SigningCertId == signingCertId)
                    .FirstOrDefault());

        /// <summary>
        /// Получает сертификат SigningCert по его идентификатору в хранилище.
        /// </summary>
        /// <param name="repository">Хранилище.</param>
        /// <param name="signingCertId">Идентификатор сертификата SigningCert.</param>
        /// <returns>Сертификат SigningCert или null, если сертификата с таким идентификатором нет.</returns>
        public static SigningCert GetSigningCert(this CertificateServiceRepository repository, Guid signingCertId)
        {
            Guard.IsNotNull(repository, "repository");

            // The id is the key of the row, so at most one certificate matches; the search is not
            // limited to one authority.
            return CompiledGetSigningCertById(repository, signingCertId);
        }
    }
}
