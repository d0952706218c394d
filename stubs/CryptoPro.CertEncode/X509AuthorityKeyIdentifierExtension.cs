// Stand-in for the outside library CryptoPro.CertEncode (not available here): the Authority Key Identifier extension (RFC 5280 4.2.1.1) over BouncyCastle.
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.Native;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using X509Extension = System.Security.Cryptography.X509Certificates.X509Extension;
using Org.BouncyCastle.Math;

namespace CryptoPro.CertEncode
{
    public class X509AuthorityKeyIdentifierExtension : X509Extension
    {
        public const string OidValue = "2.5.29.35";

        public X509AuthorityKeyIdentifierExtension(AsnEncodedData encodedExtension, bool critical)
            : base(OidValue, encodedExtension.RawData, critical)
        {
            var aki = AuthorityKeyIdentifier.GetInstance(Der.Decode(encodedExtension.RawData));
            this.KeyIdentifier = Der.ToHex(aki.GetKeyIdentifier());
            this.AuthorityCertIssuer = aki.AuthorityCertIssuer == null ? new GeneralNameCollection() : new GeneralNameCollection(aki.AuthorityCertIssuer);
            this.AuthorityCertSerialNumber = aki.AuthorityCertSerialNumber == null ? null : Der.ToHex(aki.AuthorityCertSerialNumber.ToByteArrayUnsigned());
        }

        /// <summary>keyIdentifier - хэш открытого ключа издателя (как у его SKI), остальное по аргументам.</summary>
        public X509AuthorityKeyIdentifierExtension(
            PublicKey issuerPublicKey,
            X509SubjectKeyIdentifierHashAlgorithm algorithm,
            GeneralNameCollection authorityCertIssuer,
            string authorityCertSerialNumber)
            : this(new X509SubjectKeyIdentifierExtension(issuerPublicKey, algorithm, false).SubjectKeyIdentifier, authorityCertIssuer, authorityCertSerialNumber)
        {
        }

        /// <summary>
        /// По сертификату издателя: keyIdentifier - его SKI (или SHA-1 ключа), authorityCertIssuer -
        /// имя его издателя, authorityCertSerialNumber - его серийный номер.
        /// </summary>
        public X509AuthorityKeyIdentifierExtension(X509Certificate2 issuerCertificate)
            : this(
                X509SubjectKeyIdentifierExtensionUtils.GetSubjectKeyIdentifier(issuerCertificate).SubjectKeyIdentifier,
                IssuerOf(issuerCertificate),
                issuerCertificate.SerialNumber)
        {
        }

        /// <param name="keyIdentifier">Шестнадцатеричная строка или null.</param>
        /// <param name="authorityCertSerialNumber">Шестнадцатеричная строка (старший байт первым, без знака) или null.</param>
        public X509AuthorityKeyIdentifierExtension(string keyIdentifier, GeneralNameCollection authorityCertIssuer, string authorityCertSerialNumber)
            : base(OidValue, Encode(keyIdentifier, authorityCertIssuer, authorityCertSerialNumber), false)
        {
            this.KeyIdentifier = keyIdentifier;
            this.AuthorityCertIssuer = authorityCertIssuer ?? new GeneralNameCollection();
            this.AuthorityCertSerialNumber = authorityCertSerialNumber;
        }

        public GeneralNameCollection AuthorityCertIssuer { get; private set; }

        public string AuthorityCertSerialNumber { get; private set; }

        public string KeyIdentifier { get; private set; }

        private static GeneralNameCollection IssuerOf(X509Certificate2 certificate)
        {
            Guard.IsNotNull(certificate, "issuerCertificate");
            var names = new GeneralNameCollection();
            names.Add(new GeneralName(certificate.IssuerName));
            return names;
        }

        private static byte[] Encode(string keyIdentifier, GeneralNameCollection issuer, string serialNumber)
        {
            var items = new Asn1EncodableVector();
            if (!string.IsNullOrEmpty(keyIdentifier))
            {
                items.Add(new DerTaggedObject(false, 0, new DerOctetString(Hex.DecodeHexString(keyIdentifier))));
            }

            if (issuer != null && issuer.Count > 0)
            {
                items.Add(new DerTaggedObject(false, 1, issuer.ToAsn1()));
            }

            if (!string.IsNullOrEmpty(serialNumber))
            {
                items.Add(new DerTaggedObject(false, 2, new DerInteger(new BigInteger(1, Hex.DecodeHexString(serialNumber)))));
            }

            return new DerSequence(items).GetDerEncoded();
        }
    }
}
