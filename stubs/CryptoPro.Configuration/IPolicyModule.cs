// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
namespace CryptoPro.Configuration
{
    public interface IPolicyModule
    {
        string Description { get; }
        void Initialize(IConfigEntryNavigator navigator, Pki pkiPolicy);
        void Shutdown();
        VerifyRequestDisposition VerifyRequest(IServerPolicy sp, bool newRequest);
    }
}
