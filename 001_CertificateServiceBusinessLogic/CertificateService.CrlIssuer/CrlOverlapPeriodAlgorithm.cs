using System;

namespace CertificateService.CrlIssuer
{
    public class CrlOverlapPeriodAlgorithm
    {
        public CrlOverlapPeriodAlgorithm(TimeSpan overlapPeriod, TimeSpan previousValidityPeriod, TimeSpan clockSkew) { throw new NotImplementedException(); }
        public TimeSpan Query() { throw new NotImplementedException(); }
    }
}
