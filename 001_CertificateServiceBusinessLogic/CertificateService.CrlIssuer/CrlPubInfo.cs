using System;

namespace CertificateService.CrlIssuer
{
    public class CrlPubInfo
    {
        public CrlPubInfo() { throw new NotImplementedException(); }
        public TimeSpan ActingCRLOverlapPeriod { get; set; }
        public DateTimeOffset NextPublish { get; set; }
    }
}
