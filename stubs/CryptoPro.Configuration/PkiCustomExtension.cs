// Stand-in for the outside library CryptoPro.Configuration (not available here): a custom extension of a certificate template: <CustomExtension Oid="..">Base64</CustomExtension> or <CustomExtension Oid=".." FromRequest="true"/>.
using System.Xml.Linq;

namespace CryptoPro.Configuration
{
    public class PkiCustomExtension
    {
        public string ExtensionId { get; private set; }

        /// <summary>Значение расширения (DER), если задано.</summary>
        public PkiBinaryValue ExtensionValue { get; private set; }

        /// <summary>Не null, когда расширение берется из запроса (FromRequest="true").</summary>
        public object Any { get; private set; }

        internal static PkiCustomExtension FromXml(XElement element)
        {
            byte[] value = PkiXml.Base64(element);
            return new PkiCustomExtension
            {
                ExtensionId = PkiXml.Text(element, "Oid"),
                ExtensionValue = value == null ? null : new PkiBinaryValue(value),
                Any = PkiXml.Bool(element, "FromRequest") ? element : null,
            };
        }
    }
}
