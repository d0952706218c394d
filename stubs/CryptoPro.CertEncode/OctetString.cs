// Stand-in for the outside library CryptoPro.CertEncode (not available here): DER OCTET STRING encoding.
using CryptoPro.Native;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.CertEncode
{
    public static class OctetString
    {
        /// <summary>DER-кодировка OCTET STRING с указанным содержимым.</summary>
        public static byte[] Encode(byte[] value)
        {
            Guard.IsNotNull(value, "value");
            return new DerOctetString(value).GetDerEncoded();
        }
    }
}
