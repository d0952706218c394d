using System;

namespace CertificateService.CrlIssuer
{
    public class CrlProductionLine
    {
        public CrlProductionLine(ICrlIssuerInstanceMediator mediator) { throw new NotImplementedException(); }
        public ICrlRow CreateBaseCrl(DateTimeOffset? nextUpdate) { throw new NotImplementedException(); }
        public ICrlRow CreateDeltaCrl(DateTimeOffset? nextUpdate) { throw new NotImplementedException(); }
    }
}
