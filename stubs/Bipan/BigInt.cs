// Stand-in for the outside library Bipan (not available here): only the members the sources call.
using System;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Bipan
{
    /// <summary>
    /// An arbitrary-precision integer (System.Numerics.BigInteger does the work).
    /// </summary>
    public class BigInt
    {
        private readonly BigInteger value;

        private BigInt(BigInteger value)
        {
            this.value = value;
        }

        /// <summary>
        /// Reads a non-negative number written in hexadecimal, most significant digit first, as
        /// X509Certificate2.SerialNumber gives it ("01A2FF"); white space and a "0x" prefix are
        /// allowed. The number is unsigned: "FF" is 255.
        /// </summary>
        public static BigInt CreateFromHexadecimal(string hex)
        {
            if (hex == null)
            {
                throw new ArgumentNullException("hex");
            }

            var digits = new StringBuilder("0", hex.Length + 1);
            string text = hex.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(2);
            }

            foreach (char c in text)
            {
                if (char.IsWhiteSpace(c))
                {
                    continue;
                }

                if (!Uri.IsHexDigit(c))
                {
                    throw new FormatException(string.Format(CultureInfo.InvariantCulture, "Недопустимый символ '{0}' в шестнадцатеричном числе.", c));
                }

                digits.Append(c);
            }

            if (digits.Length == 1)
            {
                throw new FormatException("Шестнадцатеричное число не содержит цифр.");
            }

            // The leading "0" keeps the number positive whatever its first digit is.
            return new BigInt(BigInteger.Parse(digits.ToString(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The value as the contents of a DER INTEGER: two's complement, most significant byte
        /// first, in the fewest bytes (a 0x00 is put in front when the top bit would be set; zero
        /// is one 0x00 byte).
        /// </summary>
        public byte[] ToByteArray()
        {
            byte[] bytes = this.value.ToByteArray();
            Array.Reverse(bytes);
            return bytes;
        }
    }
}
