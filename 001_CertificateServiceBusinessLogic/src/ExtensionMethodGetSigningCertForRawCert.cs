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
    public static class ExtensionMethodGetSigningCertForRawCert
    {
        /// <summary>
        /// Кеширует оптимизированный план SQL-запроса для получения действующего и недействующего сертификатов 
        /// лица, от имени которого издается сертификат.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, IQueryable<SigningCert>>
            CompiledGetSigningCertsForAuthority = CompiledQuery.Compile(
                (CertificateServiceRepository repository, Guid authorityId) =>
                repository.SigningCerts.Where(n => n.AuthPerson.Authority.AuthorityId == authorityId));

        /// <summary>
        /// Получает сертификат SigningCert по сертификату лица, от имени которого издается сертификат.
        /// </summary>
        /// <param name="repository">Хранилище.</param>
        /// <param name="ca">Лицо, от имени которого издается сертификат.</param>
        /// <param name="rawCertificate">Сертификат лица, от имени которого издается сертификат.</param>
        /// <returns>Сертеификат SigningCert, соответствующий сертификату.</returns>
        public static SigningCert GetSigningCert(this CertificateServiceRepository repository, Authority ca, byte[] rawCertificate)
        {
            // All three arguments are required; an empty rawCertificate passes the guard and
            // matches no certificate.
            Guard.IsNotNull(repository, "repository");
            Guard.IsNotNull(ca, "ca");
            Guard.IsNotNull(rawCertificate, "rawCertificate");

            // The database filters only by authority; byte comparison of certificates cannot be
            // expressed in the compiled query, so it runs in memory after AsEnumerable.
            var certsForAuthority = CompiledGetSigningCertsForAuthority(repository, ca.AuthorityId);
            // Every signing certificate of the authority is loaded and compared byte by byte; the
            // first exact match wins, and null is returned when none matches.
            return (from signingCert in certsForAuthority.AsEnumerable()
                    where signingCert.SstCertificate.X509Certificate.RawData.SequenceEqual(rawCertificate)
                    select signingCert).FirstOrDefault();
        }

        /// <summary>
        /// Получает сертификат SigningCert по сертификату лица, от имени которого издается сертификат.
        /// </summary>
        /// <param name="repository">Хранилище.</param>
        /// <param name="rawCertificate">Сертификат лица, от имени которого издается сертификат.</param>
        /// <returns>Сертеификат SigningCert, соответствующий сертификату.</returns>
        public static SigningCert GetSigningCert(this CertificateServiceRepository repository, byte[] rawCertificate)
        {
            Guard.IsNotNull(repository, "repository");
            Guard.IsNotNull(rawCertificate, "rawCertificate");

            // Authorities are scanned one at a time, each issuing its own query, so cost grows
            // with the number of authorities.
            foreach (var ca in repository.Authorities)
            {
                var signingCert = GetSigningCert(repository, ca, rawCertificate);
                // The first authority owning a matching certificate ends the search; later
                // authorities are not checked.
                if (signingCert != null)
                {
                    return signingCert;
                }
            }

            // Null means no authority has a signing certificate with exactly these bytes.
            return null;
        }
    }
}
