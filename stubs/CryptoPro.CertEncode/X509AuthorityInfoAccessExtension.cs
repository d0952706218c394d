// Stand-in for the outside library CryptoPro.CertEncode (not available here): the Authority Information Access extension (RFC 5280 4.2.2.1) over BouncyCastle.
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using X509Extension = System.Security.Cryptography.X509Certificates.X509Extension;

namespace CryptoPro.CertEncode
{
    public class X509AuthorityInfoAccessExtension : X509Extension
    {
        public const string OidValue = "1.3.6.1.5.5.7.1.1";

        public X509AuthorityInfoAccessExtension(AsnEncodedData encodedExtension, bool critical)
            : base(OidValue, encodedExtension.RawData, critical)
        {
            this.AccessDescriptions = new Collection<AccessDescription>(
                AuthorityInformationAccess.GetInstance(Der.Decode(encodedExtension.RawData)).GetAccessDescriptions()
                    .Select(d => new AccessDescription(new Oid(d.AccessMethod.Id), new GeneralName(d.AccessLocation)))
                    .ToList());
        }

        public X509AuthorityInfoAccessExtension(Collection<AccessDescription> accessDescriptions, bool critical)
            : base(OidValue, Encode(accessDescriptions), critical)
        {
            this.AccessDescriptions = accessDescriptions;
        }

        public Collection<AccessDescription> AccessDescriptions { get; private set; }

        private static byte[] Encode(Collection<AccessDescription> accessDescriptions)
        {
            var items = accessDescriptions.Select(d => (Asn1Encodable)new DerSequence(
                new DerObjectIdentifier(d.AccessMethod.Value), d.AccessLocation.ToAsn1())).ToArray();
            return new DerSequence(items).GetDerEncoded();
        }
    }
}
