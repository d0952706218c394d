// Stand-in for the outside library CryptoPro.Configuration (not available here): a period of a certificate template: <ValidityPeriod Value="1" Units="Year" Role="None" Optional="false"/>.
using System.Xml.Linq;

namespace CryptoPro.Configuration
{
    public class PkiPeriodValue
    {
        public PkiPeriodValue(int value, UnitType unitType, RoleList role, bool optional)
        {
            this.Value = value;
            this.UnitType = unitType;
            this.Role = role;
            this.Optional = optional;
        }

        public int Value { get; private set; }

        public UnitType UnitType { get; private set; }

        /// <summary>Кто может задать период в запросе (CpRaCertPeriod, CpRaKeyPeriod); None - только шаблон.</summary>
        public RoleList Role { get; private set; }

        /// <summary>Можно ли не задавать период в запросе, когда роль задана.</summary>
        public bool Optional { get; private set; }

        internal static PkiPeriodValue FromXml(XElement element)
        {
            return element == null ? null : new PkiPeriodValue(
                PkiXml.Int(element, "Value") ?? 0,
                VariableTimeSpan.ParseUnit(PkiXml.Text(element, "Units") ?? "Year"),
                PkiXml.Enum(element, "Role", RoleList.None),
                PkiXml.Bool(element, "Optional"));
        }
    }
}
