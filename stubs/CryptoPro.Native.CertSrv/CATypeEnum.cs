// Stand-in for the outside library CryptoPro.Native.CertSrv (not available here): only the members the sources call.
namespace CryptoPro.Native.CertSrv
{
    /// <summary>
    /// The certsrv CATYPE_* values. The instance setting "CAType" is written as (int)AuthorityType
    /// and read back as this enum, so AuthorityType uses the same numbers.
    /// </summary>
    public enum CATypeEnum
    {
        CATYPE_ENTERPRISE_ROOT = 0,
        CATYPE_ENTERPRISE_SUBORDINATE = 1,
        CATYPE_STANDALONE_ROOT = 3,
        CATYPE_STANDALONE_SUBORDINATE = 4,
    }
}
