// Stand-in for the outside library CryptoPro.Native.CertificateServices (not available here): only the members the sources call.
namespace CryptoPro.Native.CertificateServices
{
    /// <summary>
    /// The sources import this namespace with a using directive but take no type from it; this
    /// type gives the namespace something to hold.
    /// </summary>
    public static class NamespaceMarker
    {
    }
}
