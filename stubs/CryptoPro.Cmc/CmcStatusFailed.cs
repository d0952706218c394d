// Stand-in for the outside library CryptoPro.Cmc (not available here): the CMC status "failed" (2) with its CMCFailInfo.
using Org.BouncyCastle.Asn1;

namespace CryptoPro.Cmc
{
    public class CmcStatusFailed : CmcStatusInfo
    {
        private readonly CmcFailureInfo failureInfo;

        public CmcStatusFailed(BodyPartPath bodyList, CmcFailureInfo failureInfo)
            : base(2, bodyList)
        {
            this.failureInfo = failureInfo;
        }

        protected override Asn1Encodable EncodeOtherInfo()
        {
            return new DerInteger((int)this.failureInfo);
        }
    }
}
