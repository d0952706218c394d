// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
namespace CryptoPro.Configuration
{
    public enum AttrValidationResult
    {
        OK = 0,
        BadLength = 1,
        BadNotNumber = 2,
        BadNotLatinCapital = 3,
    }
}
