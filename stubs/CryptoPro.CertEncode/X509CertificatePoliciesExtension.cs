// Stand-in for the outside library CryptoPro.CertEncode (not available here): the Certificate Policies extension (RFC 5280 4.2.1.4) and the Microsoft application policies extension of the same form.
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.CertEncode
{
    public class X509CertificatePoliciesExtension : X509Extension
    {
        public const string OidValue = "2.5.29.32";

        public X509CertificatePoliciesExtension(AsnEncodedData encodedExtension, bool critical)
            : base(encodedExtension.Oid ?? new Oid(OidValue), encodedExtension.RawData, critical)
        {
            this.PolicyInfos = new Collection<PolicyInformation>(
                Der.DecodeSequence(encodedExtension.RawData).Cast<Asn1Encodable>()
                    .Select(p => new PolicyInformation(new Oid(DerObjectIdentifier.GetInstance(Asn1Sequence.GetInstance(p)[0]).Id)))
                    .ToList());
        }

        /// <summary>Расширение с заданным OID (например, 1.3.6.1.4.1.311.21.10) и политиками без квалификаторов.</summary>
        public X509CertificatePoliciesExtension(Oid extensionOid, OidCollection policies, bool critical)
            : base(extensionOid, Encode(policies), critical)
        {
            this.PolicyInfos = new Collection<PolicyInformation>(policies.Cast<Oid>().Select(o => new PolicyInformation(o)).ToList());
        }

        public X509CertificatePoliciesExtension(OidCollection policies, bool critical)
            : this(new Oid(OidValue), policies, critical)
        {
        }

        public Collection<PolicyInformation> PolicyInfos { get; private set; }

        private static byte[] Encode(OidCollection policies)
        {
            return new DerSequence(policies.Cast<Oid>()
                .Select(o => (Asn1Encodable)new DerSequence(new DerObjectIdentifier(o.Value))).ToArray()).GetDerEncoded();
        }
    }
}
