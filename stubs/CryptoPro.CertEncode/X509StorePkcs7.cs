// Stand-in for the outside library CryptoPro.CertEncode (not available here): a certs-only PKCS #7 (CMS SignedData) of certificates and CRLs.
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.Native;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;

namespace CryptoPro.CertEncode
{
    public class X509StorePkcs7
    {
        private const string DataOid = "1.2.840.113549.1.7.1";

        private const string SignedDataOid = "1.2.840.113549.1.7.2";

        private readonly List<byte[]> certificates = new List<byte[]>();

        private readonly List<byte[]> crls = new List<byte[]>();

        public void AddUnique(X509Certificate2 certificate)
        {
            Guard.IsNotNull(certificate, "certificate");
            AddUnique(this.certificates, certificate.RawData);
        }

        public void AddUnique(X509Certificate2Collection certificates)
        {
            Guard.IsNotNull(certificates, "certificates");
            foreach (X509Certificate2 certificate in certificates)
            {
                this.AddUnique(certificate);
            }
        }

        public void AddUnique(X509CrlCollection crls)
        {
            Guard.IsNotNull(crls, "crls");
            foreach (X509Crl crl in crls)
            {
                AddUnique(this.crls, crl.RawData);
            }
        }

        public byte[] Encode()
        {
            return EncodeSignedData(null, null, this.certificates, this.crls);
        }

        /// <summary>
        /// ContentInfo SignedData без подписей: encapContentInfo (тип, по умолчанию id-data, и
        /// содержимое, если есть), certificates и crls в заданном порядке.
        /// </summary>
        internal static byte[] EncodeSignedData(string contentType, byte[] content, IEnumerable<byte[]> certificates, IEnumerable<byte[]> crls)
        {
            var certificateSet = new BerSet(new Asn1EncodableVector(certificates.Select(c => (Asn1Encodable)Der.Decode(c)).ToArray()));
            var crlSet = new BerSet(new Asn1EncodableVector(crls.Select(c => (Asn1Encodable)Der.Decode(c)).ToArray()));
            var signedData = new SignedData(
                new DerSet(),
                new ContentInfo(new DerObjectIdentifier(contentType ?? DataOid), content == null ? null : new DerOctetString(content)),
                certificateSet.Count > 0 ? certificateSet : null,
                crlSet.Count > 0 ? crlSet : null,
                new DerSet());
            return new ContentInfo(new DerObjectIdentifier(SignedDataOid), signedData).GetDerEncoded();
        }

        private static void AddUnique(List<byte[]> items, byte[] item)
        {
            if (!items.Any(i => i.SequenceEqual(item)))
            {
                items.Add(item);
            }
        }
    }
}
