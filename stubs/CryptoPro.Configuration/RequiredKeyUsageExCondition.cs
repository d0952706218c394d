// Stand-in for the outside library CryptoPro.Configuration (not available here): the check that a certificate's Key Usage allows the required usages.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// Passes when every required Key Usage bit is set; a certificate without the Key Usage
    /// extension is not restricted (RFC 5280, 4.2.1.3).
    /// </summary>
    public class RequiredKeyUsageExCondition : ICondition
    {
        private readonly X509KeyUsageFlags actual;

        private readonly X509KeyUsageFlags required;

        public RequiredKeyUsageExCondition(X509Certificate2 certificate, X509KeyUsageFlags required)
            : this(GetKeyUsages(certificate), required)
        {
        }

        public RequiredKeyUsageExCondition(X509KeyUsageFlags actual, X509KeyUsageFlags required)
        {
            this.actual = actual;
            this.required = required;
        }

        public void Verify()
        {
            if ((this.actual & this.required) != this.required)
            {
                throw new CryptographicException(string.Format(
                    "В расширении KeyUsage сертификата отсутствуют флаги {0}", this.required & ~this.actual));
            }
        }

        private static X509KeyUsageFlags GetKeyUsages(X509Certificate2 certificate)
        {
            X509Extension extension = certificate.Extensions["2.5.29.15"];
            if (extension == null)
            {
                return (X509KeyUsageFlags)0xFFFF;
            }

            return new X509KeyUsageExtension(extension, extension.Critical).KeyUsages;
        }
    }
}
