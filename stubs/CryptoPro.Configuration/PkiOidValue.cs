// Stand-in for the outside library CryptoPro.Configuration (not available here): a name-OID pair of the PKI policy (name attributes and template names): <Rdn Name=".." Oid=".."/>.
using System.Xml.Linq;

namespace CryptoPro.Configuration
{
    public class PkiOidValue
    {
        public PkiOidValue(string name, string oid)
        {
            this.Name = name ?? string.Empty;
            this.Oid = oid ?? string.Empty;
        }

        public string Name { get; private set; }

        public string Oid { get; private set; }

        public static PkiOidValue FromXml(string xml)
        {
            return FromXml(PkiXml.Parse(xml, "Rdn"));
        }

        public string ToXml()
        {
            return new XElement("Rdn", new XAttribute("Name", this.Name), new XAttribute("Oid", this.Oid)).ToString();
        }

        internal static PkiOidValue FromXml(XElement element)
        {
            return new PkiOidValue(PkiXml.Text(element, "Name"), PkiXml.Text(element, "Oid"));
        }
    }
}
