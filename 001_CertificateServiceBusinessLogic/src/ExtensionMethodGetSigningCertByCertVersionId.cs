namespace CertificateService.BusinessLogic
{
    using System;
    using System.Data.Objects;
    using System.Linq;
    using CertificateService.BusinessEntities;
    using CertificateService.BusinessEntities.Resources;
    using CryptoPro.Native;

    /// <summary>
    /// Содержит статические методы расширения для репозитория сервиса сертификации.
    /// </summary>
    public static class ExtensionMethodGetSigningCertByCertVersionId
    {
        /// <summary>
        /// Кеширует оптимизированный план SQL-запроса для выбора недействующего сертификата лица, от имени которого издается сертификат по идентификатору лица.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, int, SigningCert> CompiledGetSigningCertByCertVersionId =
            CompiledQuery.Compile(
                (CertificateServiceRepository repository, Guid authorityId, int certVersionId) =>
                repository.SigningCerts.Where(n => n.AuthPerson.AuthorityId == authorityId)
                    .Where(n => n.CertVersionId == certVersionId)
                    .FirstOrDefault());

        /// <summary>
        /// Получает недействующий сертификат SigningCert по организации, от имени которого издается сертификат, и его версии.
        /// </summary>
        /// <param name="repository">Хранилище.</param>
        /// <param name="authorityId">Идентификатор организации, от имени которого издается сертификат.</param>
        /// <param name="certVersionId">Номер версии недействуещего сертификата лица.</param>
        /// <returns>Сертеификат SigningCert, соответствующий сертификату.</returns>
        public static SigningCert GetSigningCert(this CertificateServiceRepository repository, Guid authorityId, int certVersionId)
        {
            // authorityId is not validated; an unknown id simply yields null.
            Guard.IsNotNull(repository, "repository");
            // Version numbers start at zero; a negative certVersionId is rejected before any query
            // runs.
            Guard.AreGreaterOrEqualThan<int>(0, certVersionId, "certVersionId");

            // Filters by authority and version; if several rows share both values, FirstOrDefault
            // picks one without a defined order.
            // Null is returned as is when no signing certificate has this version for the
            // authority.
            return CompiledGetSigningCertByCertVersionId(repository, authorityId, certVersionId);
        }
    }
}
