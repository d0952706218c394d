// Stand-in for the outside library CryptoPro.CertEncode (not available here): the binary form of a requester profile (CpRaRequesterProfile, Base64 in the request attributes).
using System.Linq;
using CryptoPro.Native;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.CertEncode
{
    public abstract class ProfileEncoding
    {
        private static readonly ProfileEncoding BinaryEncoding = new NameEncoding();

        /// <summary>
        /// Профиль как DER-кодированное X.500-имя: по одному RDN на атрибут (OID, UTF8String), в
        /// порядке профиля. Поэтому DER-имя субъекта тоже годится как профиль.
        /// </summary>
        public static ProfileEncoding Binary
        {
            get { return BinaryEncoding; }
        }

        public abstract ProfileAttributes Decode(byte[] encoded);

        public abstract byte[] Encode(ProfileAttributes attributes);

        private sealed class NameEncoding : ProfileEncoding
        {
            public override ProfileAttributes Decode(byte[] encoded)
            {
                Guard.IsNotNullOrEmpty(encoded, "encoded");
                var result = new ProfileAttributes();
                foreach (Asn1Encodable rdn in Der.DecodeSequence(encoded))
                {
                    foreach (Asn1Encodable item in Asn1Set.GetInstance(rdn))
                    {
                        Asn1Sequence attribute = Asn1Sequence.GetInstance(item);
                        result.Add(DerObjectIdentifier.GetInstance(attribute[0]).Id, Der.GetString(attribute[1]));
                    }
                }

                return result;
            }

            public override byte[] Encode(ProfileAttributes attributes)
            {
                Guard.IsNotNull(attributes, "attributes");
                return new DerSequence(attributes
                    .Select(a => (Asn1Encodable)new DerSet(new DerSequence(new DerObjectIdentifier(a.Key), new DerUtf8String(a.Value))))
                    .ToArray()).GetDerEncoded();
            }
        }
    }
}
