/*
 * Builds an authority certificate's chain in the machine context. Unless fIgnoreRenewCert is set,
 * it walks the authority's AuthPersons and their SigningCerts and adds each stored certificate to
 * the chain's extra store. It loads each related collection only when that collection is not
 * loaded yet.
 */
namespace CertificateService.BusinessLogic
{
    using System;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using CertificateService.BusinessEntities;
    using CryptoPro.Configuration;

    /// <summary>
    /// Построение цепочки сертификата ЦС.
    /// </summary>
    public static class AuthorityValidator
    {
        /// <summary>
        /// Строит цепочку сертификата в контексте компьютера. Другие сертификаты ЦС (обновленные
        /// и перекрестные) помогают построению, если fIgnoreRenewCert не задан.
        /// </summary>
        /// <returns>Цепочка; ее состояние проверяет вызывающий.</returns>
        public static X509Chain BuildChain(Authority authority, IConfigEntryNavigator navigator, X509Certificate2 certificate, bool fIgnoreRenewCert)
        {
            CryptoPro.Native.Guard.IsNotNull(authority, "authority");
            CryptoPro.Native.Guard.IsNotNull(certificate, "certificate");

            // The true argument selects the machine context rather than the current user's.
            var chain = new X509Chain(true);
            if (!fIgnoreRenewCert)
            {
                // The loads happen on the entity passed in, so a later call on the same authority
                // finds the collections already loaded and does not load them again.
                if (!authority.AuthPersons.IsLoaded)
                {
                    authority.AuthPersons.Load();
                }

                foreach (AuthPerson person in authority.AuthPersons)
                {
                    if (!person.SigningCerts.IsLoaded)
                    {
                        person.SigningCerts.Load();
                    }

                    // Signing certificates without a stored SstCertificate have nothing to add and
                    // are skipped.
                    foreach (SigningCert sc in person.SigningCerts.Where(sc => sc.SstCertificate != null))
                    {
                        chain.ChainPolicy.ExtraStore.Add(sc.SstCertificate.X509Certificate);
                    }
                }
            }

            // The boolean that Build returns is dropped, so a failed build still returns the
            // chain; its ChainStatus holds the result.
            chain.Build(certificate);
            return chain;
        }
    }
}
