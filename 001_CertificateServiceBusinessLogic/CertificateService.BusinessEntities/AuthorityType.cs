using CryptoPro.Native.CertSrv;

namespace CertificateService.BusinessEntities
{
    /// <summary>
    /// Type of a new authority, written as the int setting "CAType" and read back as
    /// CryptoPro.Native.CertSrv.CATypeEnum, so the numbers are the certsrv CATYPE_* of a
    /// stand-alone CA (this service keeps no directory).
    /// </summary>
    public enum AuthorityType
    {
        /// <summary>CATYPE_STANDALONE_ROOT.</summary>
        Root = (int)CATypeEnum.CATYPE_STANDALONE_ROOT,

        /// <summary>CATYPE_STANDALONE_SUBORDINATE.</summary>
        Subordinate = (int)CATypeEnum.CATYPE_STANDALONE_SUBORDINATE,
    }
}
