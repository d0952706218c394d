// Stand-in for the outside library CryptoPro.ComTypes (not available here): only the members the sources call.
namespace CryptoPro.ComTypes
{
    public interface ISigningCertInfo
    {
        string AccountName { get; }
        int CAVersion { get; }
        bool CertificateSigning { get; }
        int CertVersionId { get; }
        bool CRLSigning { get; }
        string CspHashAlgorithmOid { get; }
        bool CspMachineKeySet { get; }
        string CspProvider { get; }
        int CspProviderType { get; }
        string CspSigningAlgorithmOid { get; }
        byte[] GetRawCertificate();
        AuthorityKeyUsage PrivateKeyAcquired { get; }
    }
}
