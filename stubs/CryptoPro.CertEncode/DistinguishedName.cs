// Stand-in for the outside library CryptoPro.CertEncode (not available here): an editable X.500 name (parse, merge, DER encode).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CryptoPro.Native;
using Org.BouncyCastle.Asn1;
using Attribute = CryptoPro.CertEncode.DistinguishedNameDecoder.Attribute;

namespace CryptoPro.CertEncode
{
    /// <summary>
    /// Изменяемое X.500-имя: последовательность RDN в порядке DER-кодирования (первым идет
    /// старший атрибут, например C). Строковая форма, как у X500DistinguishedName.Name, идет в
    /// обратном порядке: "CN=..,O=..,C=RU".
    /// </summary>
    public class DistinguishedName : IEnumerable<IEnumerable<KeyValuePair<string, string>>>
    {
        private const char LineSeparator = '\n';

        private readonly List<List<Attribute>> rdns;

        private readonly bool forceUtf8;

        public DistinguishedName(DistinguishedNameDecoder decoder, bool forceUtf8)
        {
            Guard.IsNotNull(decoder, "decoder");
            this.forceUtf8 = forceUtf8;
            this.rdns = decoder.Rdns.Select(rdn => rdn.ToList()).ToList();
        }

        public DistinguishedName(bool forceUtf8)
        {
            this.forceUtf8 = forceUtf8;
            this.rdns = new List<List<Attribute>>();
        }

        /// <summary>
        /// Разбор строки вида "CN=Иванов,O=Организация,C=RU" (допустимы ';' и '+', кавычки,
        /// экранирование '\', краткие имена, имена свойств и OID).
        /// </summary>
        public DistinguishedName(string name)
            : this(name, false)
        {
        }

        public DistinguishedName(string name, bool forceUtf8)
        {
            Guard.IsNotNull(name, "name");
            this.forceUtf8 = forceUtf8;
            this.rdns = Parse(name);
        }

        private DistinguishedName(IEnumerable<List<Attribute>> rdns, bool forceUtf8)
        {
            this.forceUtf8 = forceUtf8;
            this.rdns = rdns.Select(rdn => rdn.ToList()).ToList();
        }

        /// <summary>Все значения CN, по одному на строку ('\n'); пустая строка, если CN нет.</summary>
        public string CommonName
        {
            get { return this["2.5.4.3"] ?? string.Empty; }
        }

        /// <summary>DER-кодировка с той настройкой UTF-8, с которой создано имя.</summary>
        public byte[] RawData
        {
            get { return this.Encode(this.forceUtf8); }
        }

        /// <summary>
        /// Значения атрибута по OID или краткому имени ("CN", "O"...), по одному на строку
        /// ('\n'); null, если атрибута нет. Запись заменяет все вхождения атрибута (каждая строка
        /// значения — отдельный RDN); null или пустая строка удаляет атрибут.
        /// </summary>
        public string this[string oid]
        {
            get
            {
                string key = ResolveOid(oid);
                var values = this.rdns.SelectMany(rdn => rdn).Where(a => a.Oid == key).Select(a => a.Value).ToArray();
                return values.Length == 0 ? null : string.Join(LineSeparator.ToString(), values);
            }

            set
            {
                string key = ResolveOid(oid);
                int position = this.RemoveAttribute(key);
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                var added = value.Split(LineSeparator)
                    .Select(line => line.TrimEnd('\r'))
                    .Where(line => line.Length > 0)
                    .Select(line => new List<Attribute> { new Attribute(key, line, null) })
                    .ToList();
                this.rdns.InsertRange(position < 0 ? this.rdns.Count : position, added);
            }
        }

        public IEnumerator<IEnumerable<KeyValuePair<string, string>>> GetEnumerator()
        {
            return this.rdns
                .Select(rdn => (IEnumerable<KeyValuePair<string, string>>)rdn.Select(a => new KeyValuePair<string, string>(a.Oid, a.Value)).ToArray())
                .ToList()
                .GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Слияние: возвращает новое имя — это имя, в которое внесены атрибуты other. Атрибут,
        /// которого здесь нет, добавляется в конец. Атрибут, который здесь есть: при replace
        /// все его значения заменяются значениями из other (на месте первого вхождения); иначе при
        /// append значения из other добавляются еще одним RDN; иначе остается прежнее значение.
        /// </summary>
        public DistinguishedName Merge(DistinguishedName other, bool replace, bool append)
        {
            Guard.IsNotNull(other, "other");
            var result = new DistinguishedName(this.rdns, this.forceUtf8);
            var present = new HashSet<string>(this.rdns.SelectMany(rdn => rdn).Select(a => a.Oid));
            // Последний RDN, вставленный на место заменяемого атрибута: следующие значения того
            // же атрибута (многострочный CN) идут сразу за ним.
            var lastReplaced = new Dictionary<string, List<Attribute>>();

            foreach (var rdn in other.rdns)
            {
                var appended = new List<Attribute>();
                foreach (var attribute in rdn)
                {
                    if (!present.Contains(attribute.Oid))
                    {
                        appended.Add(attribute);
                    }
                    else if (replace)
                    {
                        var single = new List<Attribute> { attribute };
                        List<Attribute> previous;
                        if (lastReplaced.TryGetValue(attribute.Oid, out previous))
                        {
                            result.rdns.Insert(result.rdns.IndexOf(previous) + 1, single);
                        }
                        else
                        {
                            int position = result.RemoveAttribute(attribute.Oid);
                            result.rdns.Insert(position < 0 ? result.rdns.Count : position, single);
                        }

                        lastReplaced[attribute.Oid] = single;
                    }
                    else if (append)
                    {
                        appended.Add(attribute);
                    }
                }

                if (appended.Count > 0)
                {
                    result.rdns.Add(appended);
                }
            }

            return result;
        }

        /// <summary>
        /// DER-кодировка имени. Строковые значения: при forceUtf8 — UTF8String, иначе, как
        /// CertStrToName, PrintableString, если все символы допустимы, иначе BMPString. C,
        /// serialNumber и dnQualifier — PrintableString, E и DC — IA5String, ОГРН, СНИЛС, ИНН —
        /// NumericString (если значение это допускает). Значения, не являющиеся строками,
        /// кодируются как были.
        /// </summary>
        public byte[] Encode(bool forceUtf8)
        {
            var sequence = new Asn1EncodableVector();
            foreach (var rdn in this.rdns)
            {
                var set = new Asn1EncodableVector();
                foreach (var attribute in rdn)
                {
                    set.Add(new DerSequence(new DerObjectIdentifier(attribute.Oid), EncodeValue(attribute, forceUtf8)));
                }

                sequence.Add(new DerSet(set));
            }

            return new DerSequence(sequence).GetDerEncoded();
        }

        /// <summary>Строковая форма в порядке X500DistinguishedName.Name: "CN=.., O=.., C=RU".</summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            for (int i = this.rdns.Count - 1; i >= 0; i--)
            {
                if (builder.Length > 0)
                {
                    builder.Append(", ");
                }

                builder.Append(string.Join(" + ", this.rdns[i].Select(a => (OidNameCorrelator.ToUS(a.Oid) ?? "OID." + a.Oid) + "=" + QuoteValue(a.Value)).ToArray()));
            }

            return builder.ToString();
        }

        /// <summary>Удаляет все вхождения атрибута; возвращает индекс RDN первого вхождения или -1.</summary>
        private int RemoveAttribute(string oid)
        {
            int first = -1;
            for (int i = 0; i < this.rdns.Count; i++)
            {
                var rdn = this.rdns[i];
                if (rdn.Any(a => a.Oid == oid))
                {
                    if (first < 0)
                    {
                        first = i;
                    }

                    var rest = rdn.Where(a => a.Oid != oid).ToList();
                    if (rest.Count == 0)
                    {
                        this.rdns.RemoveAt(i);
                        i--;
                    }
                    else
                    {
                        this.rdns[i] = rest;
                    }
                }
            }

            return first;
        }

        private static string ResolveOid(string name)
        {
            string oid = OidNameCorrelator.ToOid(name);
            if (string.IsNullOrEmpty(oid))
            {
                throw new ArgumentOutOfRangeException("oid", name, "Неизвестный атрибут X.500-имени");
            }

            return oid;
        }

        private static Asn1Encodable EncodeValue(Attribute attribute, bool forceUtf8)
        {
            if (attribute.Original != null && !(attribute.Original is IAsn1String))
            {
                return attribute.Original;
            }

            string value = attribute.Value ?? string.Empty;
            if (attribute.Original == null && value.StartsWith("#", StringComparison.Ordinal) && value.Length > 1)
            {
                return Asn1Object.FromByteArray(Hex.DecodeHexString(value.Substring(1)));
            }

            switch (attribute.Oid)
            {
                case "2.5.4.6":
                case "2.5.4.5":
                case "2.5.4.46":
                    if (DerPrintableString.IsPrintableString(value))
                    {
                        return new DerPrintableString(value);
                    }

                    break;
                case "1.2.840.113549.1.9.1":
                case "0.9.2342.19200300.100.1.25":
                    if (value.All(c => c < 0x80))
                    {
                        return new DerIA5String(value);
                    }

                    break;
                case "1.2.643.100.1":
                case "1.2.643.100.3":
                case "1.2.643.100.4":
                case "1.2.643.100.5":
                case "1.2.643.3.131.1.1":
                    if (DerNumericString.IsNumericString(value))
                    {
                        return new DerNumericString(value);
                    }

                    break;
            }

            if (forceUtf8)
            {
                return new DerUtf8String(value);
            }

            if (DerPrintableString.IsPrintableString(value))
            {
                return new DerPrintableString(value);
            }

            if (!value.Any(char.IsSurrogate))
            {
                return new DerBmpString(value);
            }

            return new DerUtf8String(value);
        }

        private static string QuoteValue(string value)
        {
            if (value.Length == 0 || value.IndexOfAny(new[] { ',', '+', '=', '"', '\n', '<', '>', '#', ';' }) >= 0
                || char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[value.Length - 1]))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return value;
        }

        /// <summary>Разбор строки; возвращает RDN в порядке DER (обратном строковому).</summary>
        private static List<List<Attribute>> Parse(string text)
        {
            var result = new List<List<Attribute>>();
            var rdn = new List<Attribute>();
            int i = 0;
            SkipSpaces(text, ref i);
            if (i >= text.Length)
            {
                return result;
            }

            while (true)
            {
                int equals = text.IndexOf('=', i);
                if (equals < 0)
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Неверная строка X.500-имени: нет '=' после позиции {0}", i), "name");
                }

                string type = text.Substring(i, equals - i).Trim();
                string oid = OidNameCorrelator.ToOid(type);
                if (string.IsNullOrEmpty(oid))
                {
                    throw new ArgumentException("Неизвестный атрибут X.500-имени: " + type, "name");
                }

                i = equals + 1;
                string value = ReadValue(text, ref i);
                rdn.Add(new Attribute(oid, value, null));

                if (i >= text.Length)
                {
                    break;
                }

                char separator = text[i++];
                if (separator != '+')
                {
                    result.Add(rdn);
                    rdn = new List<Attribute>();
                }

                SkipSpaces(text, ref i);
            }

            result.Add(rdn);
            result.Reverse();
            return result;
        }

        private static string ReadValue(string text, ref int i)
        {
            SkipSpaces(text, ref i);
            var builder = new StringBuilder();
            if (i < text.Length && text[i] == '"')
            {
                i++;
                while (true)
                {
                    if (i >= text.Length)
                    {
                        throw new ArgumentException("Неверная строка X.500-имени: нет закрывающей кавычки", "name");
                    }

                    char c = text[i++];
                    if (c == '"')
                    {
                        if (i < text.Length && text[i] == '"')
                        {
                            builder.Append('"');
                            i++;
                            continue;
                        }

                        break;
                    }

                    if (c == '\\' && i < text.Length)
                    {
                        c = text[i++];
                    }

                    builder.Append(c);
                }

                SkipSpaces(text, ref i);
                if (i < text.Length && text[i] != ',' && text[i] != ';' && text[i] != '+')
                {
                    throw new ArgumentException("Неверная строка X.500-имени: текст после кавычки", "name");
                }

                return builder.ToString();
            }

            int trailing = 0;
            var bytes = new List<byte>();
            while (i < text.Length && text[i] != ',' && text[i] != ';' && text[i] != '+')
            {
                char c = text[i++];
                if (c == '\\' && i < text.Length)
                {
                    if (i + 1 < text.Length && IsHexDigit(text[i]) && IsHexDigit(text[i + 1]))
                    {
                        // \XX — байт UTF-8 (RFC 4514).
                        bytes.Add(byte.Parse(text.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 2;
                        trailing = 0;
                        continue;
                    }

                    FlushBytes(builder, bytes);
                    builder.Append(text[i++]);
                    trailing = 0;
                    continue;
                }

                FlushBytes(builder, bytes);
                builder.Append(c);
                trailing = char.IsWhiteSpace(c) ? trailing + 1 : 0;
            }

            FlushBytes(builder, bytes);
            return builder.ToString(0, builder.Length - trailing);
        }

        private static void FlushBytes(StringBuilder builder, List<byte> bytes)
        {
            if (bytes.Count > 0)
            {
                builder.Append(Encoding.UTF8.GetString(bytes.ToArray()));
                bytes.Clear();
            }
        }

        private static bool IsHexDigit(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }

        private static void SkipSpaces(string text, ref int i)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i]))
            {
                i++;
            }
        }
    }
}
