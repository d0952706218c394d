// Stand-in for the outside library CryptoPro.CertEncode (not available here): builds the DER TBSCertificate (X.509 v3) that the key service signs.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.Native;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using AlgorithmIdentifier = System.Security.Cryptography.Pkcs.AlgorithmIdentifier;
using X509Extension = System.Security.Cryptography.X509Certificates.X509Extension;

namespace CryptoPro.CertEncode
{
    public class X509CertificateInfoEncoder
    {
        private byte[] serialNumber;

        private X509ExtensionCollection extensions = new X509ExtensionCollection();

        public X500DistinguishedName Issuer { get; set; }

        public DateTimeOffset NotAfter { get; set; }

        public DateTimeOffset NotBefore { get; set; }

        /// <summary>Алгоритм подписи; Parameters - DER-кодировка параметров (или пусто).</summary>
        public AlgorithmIdentifier SignatureAlgorithm { get; set; }

        public X500DistinguishedName Subject { get; set; }

        public PublicKey SubjectPublicKeyInfo { get; set; }

        /// <summary>Содержимое INTEGER серийного номера, старший байт первым.</summary>
        public void SetSerialNumber(byte[] serialNumber)
        {
            Guard.IsNotNullOrEmpty(serialNumber, "serialNumber");
            this.serialNumber = (byte[])serialNumber.Clone();
        }

        public void SetExtensions(X509ExtensionCollection extensions)
        {
            this.extensions = extensions ?? new X509ExtensionCollection();
        }

        /// <summary>
        /// TBSCertificate ::= SEQUENCE { [0] version v3, serialNumber, signature, issuer, validity,
        /// subject, subjectPublicKeyInfo, [3] extensions (если есть) }.
        /// </summary>
        public byte[] Encode()
        {
            Guard.IsExpressionNotNull(this.serialNumber, "serialNumber");
            Guard.IsExpressionNotNull(this.SignatureAlgorithm, "SignatureAlgorithm");
            Guard.IsExpressionNotNull(this.Issuer, "Issuer");
            Guard.IsExpressionNotNull(this.Subject, "Subject");
            Guard.IsExpressionNotNull(this.SubjectPublicKeyInfo, "SubjectPublicKeyInfo");

            var tbs = new Asn1EncodableVector(
                new DerTaggedObject(true, 0, new DerInteger(2)),
                new DerInteger(new BigInteger(this.serialNumber)),
                Algorithm(this.SignatureAlgorithm.Oid.Value, this.SignatureAlgorithm.Parameters),
                Der.Decode(this.Issuer.RawData),
                new DerSequence(new Time(this.NotBefore.UtcDateTime), new Time(this.NotAfter.UtcDateTime)),
                Der.Decode(this.Subject.RawData),
                new DerSequence(
                    Algorithm(this.SubjectPublicKeyInfo.Oid.Value, this.SubjectPublicKeyInfo.EncodedParameters == null ? null : this.SubjectPublicKeyInfo.EncodedParameters.RawData),
                    new DerBitString(this.SubjectPublicKeyInfo.EncodedKeyValue.RawData)));

            if (this.extensions.Count > 0)
            {
                var items = this.extensions.Cast<X509Extension>().Select(e => e.Critical
                    ? new DerSequence(new DerObjectIdentifier(e.Oid.Value), DerBoolean.True, new DerOctetString(e.RawData))
                    : new DerSequence(new DerObjectIdentifier(e.Oid.Value), new DerOctetString(e.RawData)));
                tbs.Add(new DerTaggedObject(true, 3, new DerSequence(items.Cast<Asn1Encodable>().ToArray())));
            }

            return new DerSequence(tbs).GetDerEncoded();
        }

        private static Asn1Encodable Algorithm(string oid, byte[] parameters)
        {
            return parameters == null || parameters.Length == 0
                ? new DerSequence(new DerObjectIdentifier(oid))
                : new DerSequence(new DerObjectIdentifier(oid), Der.Decode(parameters));
        }
    }
}
