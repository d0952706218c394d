// Stand-in for the outside library CryptoPro.Cmc (not available here): a full CMC response (RFC 5272 PKIResponse) in a CMS SignedData waiting for the CA signature.
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.CertEncode;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.Cmc
{
    /// <summary>
    /// PKIResponse ::= SEQUENCE { controlSequence SEQUENCE OF TaggedAttribute, cmsSequence
    /// SEQUENCE OF TaggedContentInfo, otherMsgSequence SEQUENCE OF OtherMsg }.
    /// </summary>
    public class CmcFullResponse
    {
        /// <summary>id-cct-PKIResponse.</summary>
        public const string PkiResponseOid = "1.3.6.1.5.5.7.12.3";

        /// <summary>Microsoft CMC add attributes control.</summary>
        public const string AddAttributesOid = "1.3.6.1.4.1.311.10.10.1";

        private readonly List<Asn1Encodable> controls = new List<Asn1Encodable>();

        private readonly List<byte[]> certificates = new List<byte[]>();

        private readonly List<byte[]> crls = new List<byte[]>();

        public void AddStatusInfo(CmcStatusInfo statusInfo)
        {
            this.AddControl(CmcStatusInfo.StatusInfoOid, statusInfo.Encode());
        }

        /// <summary>
        /// CmcAddAttributes ::= SEQUENCE { dataReference BodyPartID (0 - все), certReferences
        /// SEQUENCE OF BodyPartID, attributes SET OF Attribute }.
        /// </summary>
        public void AddCmcAddAttributesControl(CryptographicAttributeObjectCollection attributes)
        {
            var items = new Asn1EncodableVector();
            foreach (CryptographicAttributeObject attribute in attributes)
            {
                var values = new Asn1EncodableVector();
                foreach (AsnEncodedData value in attribute.Values)
                {
                    values.Add(Der.Decode(value.RawData));
                }

                items.Add(new DerSequence(new DerObjectIdentifier(attribute.Oid.Value), new DerSet(values)));
            }

            this.AddControl(AddAttributesOid, new DerSequence(new DerInteger(0), new DerSequence(new DerInteger(1)), new DerSet(items)));
        }

        public void AddCertificateRange(X509Certificate2Collection certificates)
        {
            this.certificates.AddRange(certificates.Cast<X509Certificate2>().Select(c => c.RawData));
        }

        public void AddCrlRange(X509CrlCollection crls)
        {
            this.crls.AddRange(crls.Select(c => c.RawData));
        }

        /// <summary>
        /// ContentInfo SignedData: encapContentInfo - id-cct-PKIResponse с PKIResponse,
        /// certificates и crls - добавленные, подписей нет. Подпись ЦС добавляет служба ключей
        /// (IKeySrvAdmin.SignCms), сохраняя содержимое, сертификаты и CRL.
        /// </summary>
        public byte[] Encode()
        {
            var response = new DerSequence(
                new DerSequence(this.controls.ToArray()),
                new DerSequence(),
                new DerSequence());
            return X509StorePkcs7.EncodeSignedData(PkiResponseOid, response.GetDerEncoded(), this.certificates, this.crls);
        }

        private void AddControl(string type, Asn1Encodable value)
        {
            int bodyPartId = this.controls.Count + 1;
            this.controls.Add(new DerSequence(new DerInteger(bodyPartId), new DerObjectIdentifier(type), new DerSet(value)));
        }
    }
}
