// Stand-in for the outside library CryptoPro.Configuration (not available here): the issuer sign tool of a certificate template: <IssuerSignTool SignTool=".." CATool=".." SignToolCert=".." CAToolCert=".."/>.
using System.Xml.Linq;

namespace CryptoPro.Configuration
{
    public class PkiIssuerSignTool
    {
        public string SignTool { get; private set; }

        public string CATool { get; private set; }

        public string SignToolCert { get; private set; }

        public string CAToolCert { get; private set; }

        internal static PkiIssuerSignTool FromXml(XElement element)
        {
            return element == null ? null : new PkiIssuerSignTool
            {
                SignTool = PkiXml.Text(element, "SignTool"),
                CATool = PkiXml.Text(element, "CATool"),
                SignToolCert = PkiXml.Text(element, "SignToolCert"),
                CAToolCert = PkiXml.Text(element, "CAToolCert"),
            };
        }
    }
}
