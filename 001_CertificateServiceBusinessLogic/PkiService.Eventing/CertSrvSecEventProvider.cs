namespace PkiService.Eventing
{
    using System;
    using System.Diagnostics;
    using System.Globalization;

    /// <summary>
    /// Writes the audit events of the CA to the TraceSource "PkiService.Eventing.Security", each
    /// only when its category is in the audit filter (the AuditFilter setting: bits as in
    /// Microsoft Certificate Services, e.g. 4 = certificate requests, 8 = revocation and CRLs,
    /// 16 = CA security, 64 = CA configuration).
    /// </summary>
    public class CertSrvSecEventProvider : IDisposable
    {
        public const int AuditStartStop = 0x01;
        public const int AuditBackupRestore = 0x02;
        public const int AuditCertificate = 0x04;
        public const int AuditCrl = 0x08;
        public const int AuditCASecurity = 0x10;
        public const int AuditKeyArchival = 0x20;
        public const int AuditCAConfig = 0x40;

        private static readonly TraceSource Source = new TraceSource("PkiService.Eventing.Security", SourceLevels.All);

        private readonly int filter;

        public CertSrvSecEventProvider(PkiSrvAuditFilter tasks, PkiSrvLogLevel level)
        {
            this.filter = (int)tasks;
        }

        /// <summary>
        /// Whether events of the category are audited.
        /// </summary>
        public bool IsAudited(int category)
        {
            return (this.filter & category) != 0;
        }

        /// <summary>
        /// Writes the event if its category is audited; returns whether it was written.
        /// </summary>
        public bool Audit(int category, int eventId, string format, params object[] args)
        {
            if (!this.IsAudited(category))
            {
                return false;
            }

            Source.TraceEvent(TraceEventType.Information, eventId, string.Format(CultureInfo.CurrentCulture, format, args));
            return true;
        }

        public void Dispose()
        {
            Source.Flush();
        }
    }
}
