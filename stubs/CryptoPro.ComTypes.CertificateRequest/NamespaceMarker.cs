// Stand-in for the outside library CryptoPro.ComTypes.CertificateRequest (not available here): only the members the sources call.
namespace CryptoPro.ComTypes.CertificateRequest
{
    /// <summary>
    /// The sources import this namespace with a using directive but take no type from it; this
    /// type gives the namespace something to hold.
    /// </summary>
    public static class NamespaceMarker
    {
    }
}
