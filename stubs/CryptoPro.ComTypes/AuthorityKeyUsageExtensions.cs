// Stand-in for the outside library CryptoPro.ComTypes (not available here): flag test for AuthorityKeyUsage.
namespace CryptoPro.ComTypes
{
    public static class AuthorityKeyUsageExtensions
    {
        /// <summary>
        /// True when every bit of flag is set in value.
        /// </summary>
        public static bool Has(this AuthorityKeyUsage value, AuthorityKeyUsage flag)
        {
            return (value & flag) == flag;
        }
    }
}
