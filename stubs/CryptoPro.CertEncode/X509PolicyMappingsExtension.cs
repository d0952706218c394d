// Stand-in for the outside library CryptoPro.CertEncode (not available here): the Policy Mappings extension (RFC 5280 4.2.1.5).
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.CertEncode
{
    public class X509PolicyMappingsExtension : X509Extension
    {
        public const string OidValue = "2.5.29.33";

        public X509PolicyMappingsExtension(AsnEncodedData encodedExtension, bool critical)
            : base(OidValue, encodedExtension.RawData, critical)
        {
            this.PoliciesMap = Der.DecodeSequence(encodedExtension.RawData).Cast<Asn1Encodable>()
                .Select(Asn1Sequence.GetInstance)
                .Select(m => new KeyValuePair<Oid, Oid>(
                    new Oid(DerObjectIdentifier.GetInstance(m[0]).Id),
                    new Oid(DerObjectIdentifier.GetInstance(m[1]).Id)))
                .ToList();
        }

        /// <summary>Пары (issuerDomainPolicy, subjectDomainPolicy).</summary>
        public IEnumerable<KeyValuePair<Oid, Oid>> PoliciesMap { get; private set; }
    }
}
