// Stand-in helper for the outside library CryptoPro.CertEncode (not available here): the ASN.1 plumbing the extension classes share, over BouncyCastle.
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.CertEncode
{
    internal static class Der
    {
        /// <summary>Разбор DER; неверная кодировка дает CryptographicException.</summary>
        public static Asn1Object Decode(byte[] der)
        {
            if (der == null || der.Length == 0)
            {
                throw new CryptographicException("Пустая ASN.1-кодировка");
            }

            try
            {
                return Asn1Object.FromByteArray(der);
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Неверная ASN.1-кодировка: " + ex.Message, ex);
            }
        }

        public static Asn1Sequence DecodeSequence(byte[] der)
        {
            var sequence = Decode(der) as Asn1Sequence;
            if (sequence == null)
            {
                throw new CryptographicException("Ожидалась ASN.1-последовательность");
            }

            return sequence;
        }

        /// <summary>Текст строкового значения ASN.1 (UTF8String, BMPString, IA5String...).</summary>
        public static string GetString(Asn1Encodable value)
        {
            var text = value == null ? null : value.ToAsn1Object() as IAsn1String;
            if (text == null)
            {
                throw new CryptographicException("Ожидалась строка ASN.1");
            }

            return text.GetString();
        }

        public static string ToHex(byte[] data)
        {
            return data == null ? null : BitConverter.ToString(data).Replace("-", string.Empty);
        }
    }
}
