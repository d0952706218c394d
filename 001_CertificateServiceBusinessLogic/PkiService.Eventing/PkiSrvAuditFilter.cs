using System;

namespace PkiService.Eventing
{
    /// <summary>
    /// Categories audited, the AuditFilter setting (GetAuditFilterTransaction,
    /// SetAuditFilterTransaction), with the certsrv AUDIT_FILTER_* bits.
    /// </summary>
    [Flags]
    public enum PkiSrvAuditFilter
    {
        None = 0x00,
        StartStop = 0x01,
        BackupRestore = 0x02,
        Certificate = 0x04,
        CertificateRevocation = 0x08,
        CASecurity = 0x10,
        KeyArchival = 0x20,
        CAConfig = 0x40,
    }
}
