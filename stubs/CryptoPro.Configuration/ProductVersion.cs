// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
namespace CryptoPro.Configuration
{
    public enum ProductVersion
    {
        Undefined = 0,
        E3 = 1,
    }
}
