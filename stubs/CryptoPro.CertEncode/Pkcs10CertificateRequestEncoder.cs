// Stand-in for the outside library CryptoPro.CertEncode (not available here): the unsigned body (CertificationRequestInfo) of a PKCS #10 request.
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.Native;
using Org.BouncyCastle.Asn1;
using X509Extension = System.Security.Cryptography.X509Certificates.X509Extension;

namespace CryptoPro.CertEncode
{
    public class Pkcs10CertificateRequestEncoder
    {
        private readonly X509ExtensionCollection extensions = new X509ExtensionCollection();

        public PublicKey PublicKey { get; set; }

        public X500DistinguishedName Subject { get; set; }

        public void AddExtension(X509Extension extension)
        {
            Guard.IsNotNull(extension, "extension");
            this.extensions.Add(extension);
        }

        /// <summary>
        /// CertificationRequestInfo ::= SEQUENCE { version 0, subject, subjectPKInfo, [0]
        /// attributes (extensionRequest с расширениями) } - без подписи.
        /// </summary>
        public byte[] Encode()
        {
            Guard.IsExpressionNotNull(this.Subject, "Subject");
            Guard.IsExpressionNotNull(this.PublicKey, "PublicKey");
            byte[] parameters = this.PublicKey.EncodedParameters == null ? null : this.PublicKey.EncodedParameters.RawData;
            var algorithm = parameters == null || parameters.Length == 0
                ? new DerSequence(new DerObjectIdentifier(this.PublicKey.Oid.Value))
                : new DerSequence(new DerObjectIdentifier(this.PublicKey.Oid.Value), Der.Decode(parameters));
            var attributes = new Asn1EncodableVector();
            if (this.extensions.Count > 0)
            {
                var items = this.extensions.Cast<X509Extension>().Select(e => (Asn1Encodable)(e.Critical
                    ? new DerSequence(new DerObjectIdentifier(e.Oid.Value), DerBoolean.True, new DerOctetString(e.RawData))
                    : new DerSequence(new DerObjectIdentifier(e.Oid.Value), new DerOctetString(e.RawData)))).ToArray();
                attributes.Add(new DerSequence(new DerObjectIdentifier("1.2.840.113549.1.9.14"), new DerSet(new DerSequence(items))));
            }

            return new DerSequence(
                new DerInteger(0),
                Der.Decode(this.Subject.RawData),
                new DerSequence(algorithm, new DerBitString(this.PublicKey.EncodedKeyValue.RawData)),
                new DerTaggedObject(false, 0, new DerSet(attributes))).GetDerEncoded();
        }
    }
}
