// Stand-in for the outside library CryptoPro.Cmc (not available here): a CMC status control (id-cmc-statusInfo, RFC 5272 6.1.1).
using System.Linq;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.Cmc
{
    /// <summary>
    /// CMCStatusInfo ::= SEQUENCE { cMCStatus INTEGER, bodyList SEQUENCE OF BodyPartID,
    /// statusString UTF8String OPTIONAL, otherInfo CHOICE { failInfo INTEGER, pendInfo } OPTIONAL }.
    /// </summary>
    public abstract class CmcStatusInfo
    {
        /// <summary>id-cmc-statusInfo.</summary>
        public const string StatusInfoOid = "1.3.6.1.5.5.7.7.1";

        private readonly int status;

        private readonly BodyPartPath bodyList;

        protected CmcStatusInfo(int status, BodyPartPath bodyList)
        {
            this.status = status;
            this.bodyList = bodyList;
        }

        public string StatusString { get; set; }

        internal Asn1Encodable Encode()
        {
            var items = new Asn1EncodableVector(
                new DerInteger(this.status),
                new DerSequence(this.bodyList.Ids.Select(id => (Asn1Encodable)new DerInteger(id.Value)).ToArray()));
            if (this.StatusString != null)
            {
                items.Add(new DerUtf8String(this.StatusString));
            }

            Asn1Encodable otherInfo = this.EncodeOtherInfo();
            if (otherInfo != null)
            {
                items.Add(otherInfo);
            }

            return new DerSequence(items);
        }

        protected virtual Asn1Encodable EncodeOtherInfo()
        {
            return null;
        }
    }
}
