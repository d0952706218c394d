/*
 * Declares a disposable client that exposes a key service and gets or sets the usage of a key by
 * integer id.
 */
namespace CertificateService.BusinessLogic
{
    using CertificateService.KeySrv;
    using CryptoPro.ComTypes;

    [System.CLSCompliant(false)]
    public interface IKeySrvClient : System.IDisposable
    {
        IKeySrvAdmin KeyService { get; }

        AuthorityKeyUsage GetKeyUsage(int keyId);

        void SetKeyUsage(int keyId, AuthorityKeyUsage keyUsage);
    }
}
