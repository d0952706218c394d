// Stand-in for the outside library CryptoPro.CertEncode (not available here): decodes an X.500 name into its RDNs (OID -> text).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.Native;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.CertEncode
{
    /// <summary>
    /// Разбирает X.500-имя (DER Name = SEQUENCE OF SET OF AttributeTypeAndValue) в последовательность
    /// относительных имен (RDN) в порядке кодирования; каждый RDN — пары (OID, текстовое значение).
    /// </summary>
    public class DistinguishedNameDecoder : IEnumerable<IEnumerable<KeyValuePair<string, string>>>
    {
        private readonly List<List<Attribute>> rdns;

        public DistinguishedNameDecoder(X500DistinguishedName name)
        {
            Guard.IsNotNull(name, "name");
            this.rdns = Decode(name.RawData);
        }

        /// <summary>Разобранные RDN вместе с исходными значениями ASN.1.</summary>
        internal List<List<Attribute>> Rdns
        {
            get { return this.rdns; }
        }

        public IEnumerator<IEnumerable<KeyValuePair<string, string>>> GetEnumerator()
        {
            return this.rdns
                .Select(rdn => (IEnumerable<KeyValuePair<string, string>>)rdn.Select(a => new KeyValuePair<string, string>(a.Oid, a.Value)).ToArray())
                .GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        internal static List<List<Attribute>> Decode(byte[] rawName)
        {
            var result = new List<List<Attribute>>();
            if (rawName == null || rawName.Length == 0)
            {
                return result;
            }

            Asn1Sequence sequence;
            try
            {
                sequence = Asn1Sequence.GetInstance(Asn1Object.FromByteArray(rawName));
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Неверная кодировка X.500-имени", "rawName", ex);
            }

            foreach (Asn1Encodable rdnItem in sequence)
            {
                var rdn = new List<Attribute>();
                foreach (Asn1Encodable atvItem in Asn1Set.GetInstance(rdnItem))
                {
                    Asn1Sequence atv = Asn1Sequence.GetInstance(atvItem);
                    string oid = DerObjectIdentifier.GetInstance(atv[0]).Id;
                    Asn1Object value = atv[1].ToAsn1Object();
                    rdn.Add(new Attribute(oid, ValueToString(value), value));
                }

                result.Add(rdn);
            }

            return result;
        }

        static string ValueToString(Asn1Object value)
        {
            var text = value as IAsn1String;
            if (text != null && !(value is DerBitString) && !(value is DerUniversalString))
            {
                return text.GetString();
            }

            // Не строка: как в RFC 4514, "#" и шестнадцатеричный DER.
            return "#" + BitConverter.ToString(value.GetDerEncoded()).Replace("-", string.Empty);
        }

        /// <summary>
        /// Один атрибут RDN: OID, текст и исходное значение ASN.1 (чтобы значения, не являющиеся
        /// строками, кодировались без изменений).
        /// </summary>
        internal sealed class Attribute
        {
            public Attribute(string oid, string value, Asn1Object original)
            {
                this.Oid = oid;
                this.Value = value;
                this.Original = original;
            }

            public string Oid { get; private set; }

            public string Value { get; private set; }

            public Asn1Object Original { get; private set; }
        }
    }
}
