// Stand-in for the outside library CryptoPro.Cmc (not available here): only the members the sources call.
namespace CryptoPro.Cmc
{
    /// <summary>
    /// The format of an encoded certificate request, with the certsrv CR_IN_* format numbers:
    /// a bare PKCS #10, a PKCS #7 wrapping one, or a full CMC PKIData.
    /// </summary>
    public enum CmcRequestType
    {
        Pkcs10 = 0x100,
        Pkcs7 = 0x300,
        Full = 0x400,
    }
}
