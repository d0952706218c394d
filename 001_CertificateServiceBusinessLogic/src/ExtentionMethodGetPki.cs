namespace CertificateService.BusinessLogic
{
    using System.Linq;
    using System.Runtime.Caching;
    using CertificateService.BusinessEntities;
    using CryptoPro.Configuration;

    /// <summary>
    /// Методы расширения для репозитория.
    /// </summary>
    public static class ExtentionMethodGetPki
    {
        /// <summary>
        /// A single key in MemoryCache.Default, so every repository instance in the process shares
        /// the same cached Pki.
        /// </summary>
        private const string PkiCacheKey = "Pki";

        /// <summary>
        /// Окончание срока жизни кэшированного объекта в секундах после задания значения.
        /// </summary>
        private const int PkiCacheExpirationTimeoutInSeconds = 1;

        /// <summary>
        /// Получает Web сервис PKI из репозитория.
        /// </summary>
        /// <param name="repository">репозиторий</param>
        /// <param name="allowUseCachedPki">Использовать закэшированый объект.</param>
        /// <returns></returns>
        public static Pki GetPki(this CertificateServiceRepository repository, bool allowUseCachedPki = true)
        {
            Pki pki = null;
            // MemoryCache.Default is process wide; a Pki stored here is seen by all callers until
            // it expires.
            MemoryCache mc = MemoryCache.Default;
            if (allowUseCachedPki)
            {
                // Passing false skips the cache read but the fresh object still replaces the
                // cached one below.
                pki = mc[PkiCacheKey] as Pki;
            }

            // A missing or expired entry, or a disabled cache, triggers a full reload of
            // templates, RDNs and strings.
            if (pki == null)
            {
                pki = GetPkiFromRepository(repository);
                CacheItemPolicy cacheItemPolicy = new CacheItemPolicy();
                // Absolute expiry of one second: callers inside that window share one object,
                // after it the settings are read again from the database.
                cacheItemPolicy.AbsoluteExpiration =
                    System.DateTimeOffset.UtcNow.AddSeconds(PkiCacheExpirationTimeoutInSeconds);

                // Set overwrites any existing entry, so a forced reload also refreshes the copy
                // other callers will get.
                mc.Set(PkiCacheKey, pki, cacheItemPolicy);
            }

            return pki;
        }

        /// <summary>
        /// Получает настройки PKI из БД сервиса.
        /// </summary>
        /// <param name="repository">репозиторий</param>
        /// <returns></returns>
        private static Pki GetPkiFromRepository(CertificateServiceRepository repository)
        {
            // Each stored row holds one XML fragment; a row whose XML does not parse makes FromXml
            // fail and the whole load fails with it.
            Pki pki = new Pki();
            
            foreach (string templateStr in from i in repository.PKITemplate select i.Value)
                pki.Templates.Add(PkiCertTemplate.FromXml(templateStr));
            
            foreach (string rdnStr in from i in repository.PKIOid select i.Value)
                pki.Rdns.Add(PkiOidValue.FromXml(rdnStr));
            
            foreach (string strStr in from i in repository.PKIString select i.Value)
                pki.Strings.Add(PkiStringValue.FromXml(strStr));
            return pki;
        }
    }
}
