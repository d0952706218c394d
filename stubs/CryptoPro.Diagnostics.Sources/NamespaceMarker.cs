// Stand-in for the outside library CryptoPro.Diagnostics.Sources (not available here): only the members the sources call.
namespace CryptoPro.Diagnostics.Sources
{
    /// <summary>
    /// The sources import this namespace with a using directive but take no type from it; this
    /// type gives the namespace something to hold.
    /// </summary>
    public static class NamespaceMarker
    {
    }
}
