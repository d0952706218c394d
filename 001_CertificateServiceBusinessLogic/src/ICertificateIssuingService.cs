/*
 * Declares what a certificate issuer exposes: readiness, its public key and signing certificate,
 * issuing a request, and signing encoded CMS bytes.
 */
namespace CertificateService.BusinessLogic
{
    using System.Security.Cryptography.X509Certificates;
    using CertificateService.BusinessEntities;
    using CertificateService.KeySrv;
    using CryptoPro.ComTypes;

    public interface ICertificateIssuingService
    {
        bool IsReadyForIssuing { get; }
        PublicKey PublicKey { get; }

        SigningCert SigningCert { get; }

        void Issue(Request request);

        byte[] SignCms(byte[] encodedCms);
    }
}
