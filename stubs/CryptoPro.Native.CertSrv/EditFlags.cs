// Stand-in for the outside library CryptoPro.Native.CertSrv (not available here): only the members the sources call.
using System;

namespace CryptoPro.Native.CertSrv
{
    /// <summary>
    /// Policy module EditFlags bits (the setting DefaultPoliciesSettings.EditFlags, tested with a
    /// mask in UltimatePolicy). IsSignOCSP has no certsrv EDITF_* counterpart, so it takes the
    /// first bit above them, and a value copied from a Microsoft CA never sets it by accident.
    /// </summary>
    [Flags]
    public enum EditFlags
    {
        IsSignOCSP = 0x10000000,
    }
}
