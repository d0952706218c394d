// Stand-in for the outside library CryptoPro.CertEncode (not available here): maps X.500 attribute OIDs to short names and back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CryptoPro.CertEncode
{
    /// <summary>
    /// Соответствие OID атрибутов X.500-имени их кратким именам (как в строках "CN=..,O=..,C=RU")
    /// и именам свойств службы сертификатов ("CommonName", "Organization"...).
    /// </summary>
    public static class OidNameCorrelator
    {
        /// <summary>OID -> краткое имя, которое выдает ToUS.</summary>
        private static readonly Dictionary<string, string> ShortNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "2.5.4.3", "CN" },
            { "2.5.4.4", "SN" },
            { "2.5.4.5", "SERIALNUMBER" },
            { "2.5.4.6", "C" },
            { "2.5.4.7", "L" },
            { "2.5.4.8", "S" },
            { "2.5.4.9", "STREET" },
            { "2.5.4.10", "O" },
            { "2.5.4.11", "OU" },
            { "2.5.4.12", "T" },
            { "2.5.4.13", "DESCRIPTION" },
            { "2.5.4.17", "POSTALCODE" },
            { "2.5.4.20", "PHONE" },
            { "2.5.4.42", "G" },
            { "2.5.4.43", "I" },
            { "2.5.4.46", "DNQUALIFIER" },
            { "2.5.4.65", "PSEUDONYM" },
            { "1.2.840.113549.1.9.1", "E" },
            { "1.2.840.113549.1.9.2", "UNSTRUCTUREDNAME" },
            { "1.2.840.113549.1.9.8", "UNSTRUCTUREDADDRESS" },
            { "0.9.2342.19200300.100.1.1", "UID" },
            { "0.9.2342.19200300.100.1.25", "DC" },
            { "1.2.643.100.1", "OGRN" },
            { "1.2.643.100.3", "SNILS" },
            { "1.2.643.100.4", "INNLE" },
            { "1.2.643.100.5", "OGRNIP" },
            { "1.2.643.3.131.1.1", "INN" },
        };

        /// <summary>Любое известное имя (краткое, другое написание, имя свойства) -> OID.</summary>
        private static readonly Dictionary<string, string> Oids = BuildOids();

        /// <summary>
        /// OID атрибута по имени: краткому ("CN", "ST", "E"...), имени свойства ("CommonName",
        /// "Subject.OrgUnit"...) или самому OID ("2.5.4.3", "OID.2.5.4.3"). Неизвестное имя дает null.
        /// </summary>
        public static string ToOid(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            string key = name.Trim();
            const string SubjectPrefix = "Subject.";
            if (key.StartsWith(SubjectPrefix, StringComparison.OrdinalIgnoreCase))
            {
                key = key.Substring(SubjectPrefix.Length);
            }

            if (key.StartsWith("OID.", StringComparison.OrdinalIgnoreCase))
            {
                key = key.Substring(4);
            }

            if (IsDottedOid(key))
            {
                return key;
            }

            string oid;
            return Oids.TryGetValue(key, out oid) ? oid : null;
        }

        /// <summary>
        /// Краткое имя атрибута по его OID ("2.5.4.3" -> "CN"); для неизвестного OID — null.
        /// </summary>
        public static string ToUS(string oid)
        {
            if (string.IsNullOrEmpty(oid))
            {
                return null;
            }

            string name;
            return ShortNames.TryGetValue(oid.Trim(), out name) ? name : null;
        }

        internal static bool IsDottedOid(string value)
        {
            if (string.IsNullOrEmpty(value) || !char.IsDigit(value[0]) || !char.IsDigit(value[value.Length - 1]))
            {
                return false;
            }

            return value.All(c => (c >= '0' && c <= '9') || c == '.') && !value.Contains("..") && value.IndexOf('.') >= 0;
        }

        private static Dictionary<string, string> BuildOids()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in ShortNames)
            {
                result[pair.Value] = pair.Key;
            }

            // Другие написания и имена свойств службы сертификатов.
            var aliases = new Dictionary<string, string>
            {
                { "CommonName", "2.5.4.3" },
                { "SurName", "2.5.4.4" },
                { "DeviceSerialNumber", "2.5.4.5" },
                { "Country", "2.5.4.6" },
                { "Locality", "2.5.4.7" },
                { "ST", "2.5.4.8" },
                { "State", "2.5.4.8" },
                { "StreetAddress", "2.5.4.9" },
                { "Organization", "2.5.4.10" },
                { "OrgUnit", "2.5.4.11" },
                { "OrganizationalUnit", "2.5.4.11" },
                { "Title", "2.5.4.12" },
                { "GN", "2.5.4.42" },
                { "GivenName", "2.5.4.42" },
                { "Initials", "2.5.4.43" },
                { "Email", "1.2.840.113549.1.9.1" },
                { "EmailAddress", "1.2.840.113549.1.9.1" },
                { "DomainComponent", "0.9.2342.19200300.100.1.25" },
            };
            foreach (var pair in aliases)
            {
                result[pair.Key] = pair.Value;
            }

            return result;
        }
    }
}
