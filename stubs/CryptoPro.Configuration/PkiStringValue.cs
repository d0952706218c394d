// Stand-in for the outside library CryptoPro.Configuration (not available here): a named string of the PKI policy: <String Name="..">text</String>.
using System.Xml.Linq;

namespace CryptoPro.Configuration
{
    public class PkiStringValue
    {
        public PkiStringValue(string name, string value)
        {
            this.Name = name ?? string.Empty;
            this.Value = value ?? string.Empty;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }

        public static PkiStringValue FromXml(string xml)
        {
            return FromXml(PkiXml.Parse(xml, "String"));
        }

        public string ToXml()
        {
            return new XElement("String", new XAttribute("Name", this.Name), this.Value).ToString();
        }

        internal static PkiStringValue FromXml(XElement element)
        {
            return new PkiStringValue(PkiXml.Text(element, "Name"), element.Value);
        }
    }
}
