// Stand-in for the outside library CryptoPro.Configuration (not available here): the check that a certificate's Basic Constraints name a CA.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// Fails when the certificate carries Basic Constraints without the CA flag; a certificate
    /// without the extension passes, as ImportAuthorityCertificateTransaction accepts it.
    /// </summary>
    public class CertBcExCondition : ICondition
    {
        private readonly X509Certificate2 certificate;

        public CertBcExCondition(X509Certificate2 certificate)
        {
            this.certificate = certificate;
        }

        public void Verify()
        {
            X509Extension extension = this.certificate.Extensions["2.5.29.19"];
            if (extension != null && !new X509BasicConstraintsExtension(extension, extension.Critical).CertificateAuthority)
            {
                throw new CryptographicException("В расширении BasicConstraints флаг CA не выставлен");
            }
        }
    }
}
