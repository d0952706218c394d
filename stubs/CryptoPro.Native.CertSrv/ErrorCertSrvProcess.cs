// Stand-in for the outside library CryptoPro.Native.CertSrv (not available here): only the members the sources call.
namespace CryptoPro.Native.CertSrv
{
    /// <summary>
    /// Reason codes written to the log with a certificate processing error.
    /// </summary>
    public enum ErrorCertSrvProcess
    {
        CrossCertificateExtensionsDifferent = 1,
    }
}
