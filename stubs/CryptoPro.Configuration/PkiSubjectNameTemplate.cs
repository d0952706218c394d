// Stand-in for the outside library CryptoPro.Configuration (not available here): the subject name of a certificate template: <SubjectName><Rdn Oid="C" Value="RU"/><Rdn Oid="CN"/>...</SubjectName>.
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using CryptoPro.CertEncode;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// Имя субъекта по шаблону: атрибуты в порядке DER-кодирования (первым - старший, например C).
    /// Атрибут с Value - постоянный; без Value - берется из профиля пользователя
    /// (CpRaRequesterProfile); Optional="true" - может отсутствовать. Oid - OID или краткое имя.
    /// </summary>
    public class PkiSubjectNameTemplate
    {
        private readonly List<XElement> components;

        private PkiSubjectNameTemplate(IEnumerable<XElement> components)
        {
            this.components = components.ToList();
        }

        /// <summary>Имя субъекта; null, если не хватает обязательного атрибута (или профиля).</summary>
        public X500DistinguishedName Encode(ProfileAttributes profile, bool forceUtf8)
        {
            var name = new DistinguishedName(forceUtf8);
            foreach (XElement component in this.components)
            {
                string oid = OidNameCorrelator.ToOid(PkiXml.Text(component, "Oid")) ?? PkiXml.Text(component, "Oid");
                string value = PkiXml.Text(component, "Value") ?? (profile == null ? null : profile[oid]);
                if (string.IsNullOrEmpty(value))
                {
                    if (!PkiXml.Bool(component, "Optional"))
                    {
                        return null;
                    }

                    continue;
                }

                string present = name[oid];
                name[oid] = present == null ? value : present + "\n" + value;
            }

            return this.components.Count == 0 ? null : new X500DistinguishedName(name.Encode(forceUtf8));
        }

        internal static PkiSubjectNameTemplate FromXml(XElement element)
        {
            return element == null ? null : new PkiSubjectNameTemplate(element.Elements("Rdn"));
        }
    }
}
