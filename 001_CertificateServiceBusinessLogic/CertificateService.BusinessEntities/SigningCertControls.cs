/*
 * Defines five signing certificate control values, numbered consecutively from 0 through 4.
 */
namespace CertificateService.BusinessEntities
{
    public enum SigningCertControls
    {
        AcquirePrivateKey = 0,
        DeleteSigningCert = 1,
        ReleasePrivateKey = 2,
        DisableCrlSigning = 3,
        DisableCertificateSigning = 4,
    }
}
