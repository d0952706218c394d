// Stand-in for the outside library CryptoPro.Configuration (not available here): checks a subject name attribute against the qualified certificate rules and the RFC 5280 upper bounds.
using System.Collections.Generic;
using System.Linq;

namespace CryptoPro.Configuration
{
    public static class AttrValidation
    {
        /// <summary>Атрибуты квалифицированного сертификата: OID -> допустимое число цифр.</summary>
        private static readonly Dictionary<string, int[]> QualifiedDigits = new Dictionary<string, int[]>
        {
            { "1.2.643.100.1", new[] { 13 } },            // ОГРН
            { "1.2.643.100.5", new[] { 15 } },            // ОГРНИП
            { "1.2.643.100.3", new[] { 11 } },            // СНИЛС
            { "1.2.643.100.4", new[] { 10 } },            // ИНН ЮЛ
            { "1.2.643.3.131.1.1", new[] { 10, 12 } },    // ИНН
        };

        /// <summary>Верхние границы длины (RFC 5280, приложение A) и PKCS #9.</summary>
        private static readonly Dictionary<string, int> MaxLengths = new Dictionary<string, int>
        {
            { "2.5.4.3", 64 },                   // CN
            { "2.5.4.4", 64 },                   // SN
            { "2.5.4.5", 64 },                   // serialNumber
            { "2.5.4.7", 128 },                  // L
            { "2.5.4.8", 128 },                  // ST
            { "2.5.4.10", 64 },                  // O
            { "2.5.4.11", 64 },                  // OU
            { "2.5.4.12", 64 },                  // T
            { "2.5.4.42", 16 },                  // G
            { "2.5.4.43", 5 },                   // I
            { "2.5.4.46", 64 },                  // dnQualifier
            { "2.5.4.65", 128 },                 // pseudonym
            { "1.2.840.113549.1.9.1", 255 },     // E
        };

        /// <param name="checkName">Правила квалифицированного сертификата (ОГРН, СНИЛС, ИНН - только цифры нужной длины).</param>
        /// <param name="checkFormat">Границы RFC 5280; C - две заглавные латинские буквы.</param>
        public static AttrValidationResult Validate(string oid, string value, bool checkName, bool checkFormat)
        {
            value = value ?? string.Empty;
            int[] digits;
            if (checkName && QualifiedDigits.TryGetValue(oid, out digits))
            {
                if (!value.All(c => c >= '0' && c <= '9'))
                {
                    return AttrValidationResult.BadNotNumber;
                }

                if (!digits.Contains(value.Length))
                {
                    return AttrValidationResult.BadLength;
                }
            }

            if (checkFormat)
            {
                if (oid == "2.5.4.6")
                {
                    if (value.Length != 2)
                    {
                        return AttrValidationResult.BadLength;
                    }

                    if (!value.All(c => c >= 'A' && c <= 'Z'))
                    {
                        return AttrValidationResult.BadNotLatinCapital;
                    }
                }

                int max;
                if (MaxLengths.TryGetValue(oid, out max) && (value.Length == 0 || value.Length > max))
                {
                    return AttrValidationResult.BadLength;
                }
            }

            return AttrValidationResult.OK;
        }
    }
}
