// Stand-in for the outside library CryptoPro.CertEncode (not available here): the subject key identifier of a certificate.
using System.Security.Cryptography.X509Certificates;
using CryptoPro.Native;

namespace CryptoPro.CertEncode
{
    public static class X509SubjectKeyIdentifierExtensionUtils
    {
        /// <summary>
        /// SKI сертификата; если расширения нет - вычисленный, как в RFC 5280 (метод 1: SHA-1 от
        /// значения открытого ключа).
        /// </summary>
        public static X509SubjectKeyIdentifierExtension GetSubjectKeyIdentifier(X509Certificate2 certificate)
        {
            Guard.IsNotNull(certificate, "certificate");
            X509Extension extension = certificate.Extensions["2.5.29.14"];
            return extension != null
                ? new X509SubjectKeyIdentifierExtension(extension, extension.Critical)
                : new X509SubjectKeyIdentifierExtension(certificate.PublicKey, X509SubjectKeyIdentifierHashAlgorithm.Sha1, false);
        }
    }
}
