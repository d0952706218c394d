// Stand-in for the outside library CryptoPro.Cmc (not available here): the CMC status "pending" (3) with its PendInfo.
using System;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.Cmc
{
    /// <summary>PendInfo ::= SEQUENCE { pendToken OCTET STRING, pendTime GeneralizedTime }.</summary>
    public class CmcStatusPending : CmcStatusInfo
    {
        private readonly byte[] pendToken;

        private readonly DateTimeOffset pendTime;

        public CmcStatusPending(BodyPartPath bodyList, byte[] pendToken, DateTimeOffset pendTime)
            : base(3, bodyList)
        {
            this.pendToken = pendToken;
            this.pendTime = pendTime;
        }

        protected override Asn1Encodable EncodeOtherInfo()
        {
            return new DerSequence(new DerOctetString(this.pendToken), new DerGeneralizedTime(this.pendTime.UtcDateTime));
        }
    }
}
