// Stand-in for the outside library CryptoPro.CertEncode (not available here): hexadecimal text to bytes.
using System;
using System.Globalization;
using System.Linq;
using CryptoPro.Native;

namespace CryptoPro.CertEncode
{
    public static class Hex
    {
        /// <summary>
        /// Шестнадцатеричная строка в байты; пробелы, '-' и ':' между цифрами пропускаются,
        /// префикс "0x" допускается.
        /// </summary>
        public static byte[] DecodeHexString(string hex)
        {
            Guard.IsNotNull(hex, "hex");
            string digits = new string(hex.Where(c => !char.IsWhiteSpace(c) && c != '-' && c != ':').ToArray());
            if (digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                digits = digits.Substring(2);
            }

            if (digits.Length % 2 != 0)
            {
                throw new FormatException("Нечетное число шестнадцатеричных цифр");
            }

            var result = new byte[digits.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = byte.Parse(digits.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            }

            return result;
        }
    }
}
