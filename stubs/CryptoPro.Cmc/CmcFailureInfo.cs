// Stand-in for the outside library CryptoPro.Cmc (not available here): only the members the sources call.
namespace CryptoPro.Cmc
{
    /// <summary>
    /// CMCFailInfo of RFC 5272 (6.1.4).
    /// </summary>
    public enum CmcFailureInfo
    {
        InternalCAError = 11,
    }
}
