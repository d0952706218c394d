// Stand-in for the outside library CryptoPro.CertEncode (not available here): the link of a certificate to its key container (CERT_KEY_PROV_INFO_PROP_ID).
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CryptoPro.CertEncode
{
    /// <summary>
    /// Windows keeps the key container of a certificate as a property of its certificate context;
    /// Mono's X509Certificate2 has no such property (and no PrivateKey setter), so the link is kept
    /// here for the life of the certificate object.
    /// </summary>
    public static class PkiObjectContainer
    {
        private static readonly ConditionalWeakTable<X509Certificate2, CspParameters> Links =
            new ConditionalWeakTable<X509Certificate2, CspParameters>();

        public static void SetCertificatePrivateKey(X509Certificate2 certificate, CspParameters parameters)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            lock (Links)
            {
                Links.Remove(certificate);
                Links.Add(certificate, Copy(parameters));
            }
        }

        /// <summary>
        /// The key container set by SetCertificatePrivateKey, or null.
        /// </summary>
        public static CspParameters GetCertificatePrivateKey(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            CspParameters parameters;
            lock (Links)
            {
                return Links.TryGetValue(certificate, out parameters) ? Copy(parameters) : null;
            }
        }

        private static CspParameters Copy(CspParameters parameters)
        {
            return new CspParameters(parameters.ProviderType, parameters.ProviderName, parameters.KeyContainerName)
            {
                KeyNumber = parameters.KeyNumber,
                Flags = parameters.Flags,
            };
        }
    }
}
