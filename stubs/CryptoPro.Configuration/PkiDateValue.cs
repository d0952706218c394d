// Stand-in for the outside library CryptoPro.Configuration (not available here): a date a request may set under a certificate template: <ValidityStartDate Role="Operator" Optional="true"/>.
using System.Xml.Linq;

namespace CryptoPro.Configuration
{
    public class PkiDateValue
    {
        public PkiDateValue(RoleList role, bool optional)
        {
            this.Role = role;
            this.Optional = optional;
        }

        /// <summary>Кто может задать дату в запросе (CpRaStartDate...); None - никто.</summary>
        public RoleList Role { get; private set; }

        /// <summary>Можно ли не задавать дату в запросе, когда роль задана.</summary>
        public bool Optional { get; private set; }

        internal static PkiDateValue FromXml(XElement element)
        {
            return element == null ? null : new PkiDateValue(PkiXml.Enum(element, "Role", RoleList.None), PkiXml.Bool(element, "Optional"));
        }
    }
}
