// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
namespace CryptoPro.Configuration
{
    /// <summary>
    /// Machine-wide CSP policy (PkiServiceState.ReadCSPPolicy). The default, Any, puts no limit on
    /// key algorithms; GOST admits only GOST R 34.10 keys (UltimatePolicy).
    /// </summary>
    public enum CSPPolicy
    {
        Any = 0,
        GOST = 1,
    }
}
