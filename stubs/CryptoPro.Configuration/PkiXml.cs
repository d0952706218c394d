// Stand-in for the outside library CryptoPro.Configuration (not available here): reading helpers for the PKI policy XML.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace CryptoPro.Configuration
{
    internal static class PkiXml
    {
        public static XElement Parse(string xml, string rootName)
        {
            if (string.IsNullOrEmpty(xml))
            {
                throw new ArgumentException("Пустой XML политики PKI", "xml");
            }

            XElement element = XElement.Parse(xml);
            if (element.Name.LocalName != rootName)
            {
                throw new FormatException(string.Format(CultureInfo.CurrentCulture, "Ожидался элемент <{0}>, получен <{1}>", rootName, element.Name.LocalName));
            }

            return element;
        }

        public static string Text(XElement element, string attribute)
        {
            XAttribute value = element == null ? null : element.Attribute(attribute);
            return value == null ? null : value.Value;
        }

        public static bool Bool(XElement element, string attribute)
        {
            string text = Text(element, attribute);
            return text != null && (text == "1" || string.Equals(text.Trim(), "true", StringComparison.OrdinalIgnoreCase));
        }

        public static int? Int(XElement element, string attribute)
        {
            string text = Text(element, attribute);
            return string.IsNullOrEmpty(text) ? (int?)null : int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public static T Enum<T>(XElement element, string attribute, T defaultValue)
        {
            string text = Text(element, attribute);
            return string.IsNullOrEmpty(text) ? defaultValue : (T)System.Enum.Parse(typeof(T), text, true);
        }

        /// <summary>Тексты всех дочерних элементов с данным именем.</summary>
        public static StringCollection Texts(XElement element, string name)
        {
            var result = new StringCollection();
            result.AddRange(element.Elements(name).Select(e => e.Value.Trim()).ToArray());
            return result;
        }

        public static byte[] Base64(XElement element)
        {
            string text = element.Value.Trim();
            return text.Length == 0 ? null : Convert.FromBase64String(text);
        }
    }
}
