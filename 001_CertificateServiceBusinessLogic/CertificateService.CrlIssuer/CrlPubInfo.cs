using System;

namespace CertificateService.CrlIssuer
{
    /// <summary>
    /// When the next CRL is due to be published and the overlap the CRL published then would get.
    /// </summary>
    public class CrlPubInfo
    {
        public TimeSpan ActingCRLOverlapPeriod { get; set; }
        public DateTimeOffset NextPublish { get; set; }
    }
}
