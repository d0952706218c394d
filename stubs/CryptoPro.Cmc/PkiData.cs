// Stand-in for the outside library CryptoPro.Cmc (not available here): the PKIData of a full CMC request (RFC 5272 3.2.1).
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using CryptoPro.CertEncode;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.Cmc
{
    /// <summary>
    /// PKIData ::= SEQUENCE { controlSequence SEQUENCE OF TaggedAttribute, reqSequence SEQUENCE OF
    /// TaggedRequest, cmsSequence SEQUENCE OF TaggedContentInfo, otherMsgSequence SEQUENCE OF
    /// OtherMsg }.
    /// </summary>
    public class PkiData
    {
        private readonly List<KeyValuePair<BodyPartId, CryptographicAttributeObject>> controls = new List<KeyValuePair<BodyPartId, CryptographicAttributeObject>>();

        private readonly List<KeyValuePair<BodyPartId, object>> requests = new List<KeyValuePair<BodyPartId, object>>();

        private readonly List<KeyValuePair<BodyPartId, byte[]>> contents = new List<KeyValuePair<BodyPartId, byte[]>>();

        private readonly List<KeyValuePair<BodyPartId, AsnEncodedData>> otherMessages = new List<KeyValuePair<BodyPartId, AsnEncodedData>>();

        internal PkiData(byte[] encoded)
        {
            Asn1Sequence pkiData = Asn1Sequence.GetInstance(Der.Decode(encoded));
            foreach (Asn1Encodable item in Asn1Sequence.GetInstance(pkiData[0]))
            {
                Asn1Sequence tagged = Asn1Sequence.GetInstance(item);
                var values = new AsnEncodedDataCollection();
                string type = DerObjectIdentifier.GetInstance(tagged[1]).Id;
                foreach (Asn1Encodable value in Asn1Set.GetInstance(tagged[2]))
                {
                    values.Add(new AsnEncodedData(type, value.ToAsn1Object().GetDerEncoded()));
                }

                this.controls.Add(Pair(tagged[0], new CryptographicAttributeObject(new Oid(type), values)));
            }

            foreach (Asn1Encodable item in Asn1Sequence.GetInstance(pkiData[1]))
            {
                Asn1TaggedObject tagged = Asn1TaggedObject.GetInstance(item);
                Asn1Sequence body = Asn1Sequence.GetInstance(tagged, false);
                // tcr [0] TaggedCertificationRequest - PKCS #10; crm [1], orm [2] - как есть.
                object request = tagged.TagNo == 0
                    ? (object)new Pkcs10CertificateRequest(body[1].ToAsn1Object().GetDerEncoded())
                    : body.GetDerEncoded();
                // У crm BodyPartID - certReqId внутри CertRequest.
                Asn1Encodable id = tagged.TagNo == 1 ? Asn1Sequence.GetInstance(body[0])[0] : body[0];
                this.requests.Add(Pair(id, request));
            }

            foreach (Asn1Encodable item in Asn1Sequence.GetInstance(pkiData[2]))
            {
                Asn1Sequence tagged = Asn1Sequence.GetInstance(item);
                this.contents.Add(Pair(tagged[0], tagged[1].ToAsn1Object().GetDerEncoded()));
            }

            foreach (Asn1Encodable item in Asn1Sequence.GetInstance(pkiData[3]))
            {
                Asn1Sequence other = Asn1Sequence.GetInstance(item);
                string type = DerObjectIdentifier.GetInstance(other[1]).Id;
                this.otherMessages.Add(Pair(other[0], new AsnEncodedData(type, other[2].ToAsn1Object().GetDerEncoded())));
            }
        }

        /// <summary>Управляющие атрибуты (TaggedAttribute) по BodyPartID.</summary>
        public IList<KeyValuePair<BodyPartId, CryptographicAttributeObject>> ControlSequence
        {
            get { return this.controls; }
        }

        /// <summary>Запросы: Pkcs10CertificateRequest для tcr, DER для прочих видов.</summary>
        public ICollection ReqSequence
        {
            get { return this.requests; }
        }

        /// <summary>Вложенные ContentInfo (DER) по BodyPartID.</summary>
        public ICollection CmsSequence
        {
            get { return this.contents; }
        }

        public ICollection OtherMsgSequence
        {
            get { return this.otherMessages; }
        }

        internal IList<KeyValuePair<BodyPartId, object>> Requests
        {
            get { return this.requests; }
        }

        internal IList<KeyValuePair<BodyPartId, byte[]>> Contents
        {
            get { return this.contents; }
        }

        private static KeyValuePair<BodyPartId, T> Pair<T>(Asn1Encodable bodyPartId, T value)
        {
            return new KeyValuePair<BodyPartId, T>(new BodyPartId(DerInteger.GetInstance(bodyPartId).Value.IntValue), value);
        }
    }
}
