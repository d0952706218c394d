// Stand-in for the outside library CryptoPro.Configuration (not available here): the PKI policy (certificate templates, name-OID pairs, strings), read from and written to its XML.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// Политика PKI. XML:
    /// &lt;Pki&gt;
    ///   &lt;Rdns&gt;&lt;Rdn Name="CN" Oid="2.5.4.3"/&gt;...&lt;/Rdns&gt;
    ///   &lt;Strings&gt;&lt;String Name=".."&gt;текст&lt;/String&gt;...&lt;/Strings&gt;
    ///   &lt;Templates&gt;&lt;Template ...&gt;...&lt;/Template&gt;...&lt;/Templates&gt;
    /// &lt;/Pki&gt;
    /// Пары Rdns сопоставляют имена и OID атрибутов имени и шаблонов.
    /// </summary>
    public class Pki
    {
        private const string DefaultPolicyXml =
            "<Pki>" +
            "<Rdns>" +
            "<Rdn Name=\"CN\" Oid=\"2.5.4.3\"/><Rdn Name=\"SN\" Oid=\"2.5.4.4\"/><Rdn Name=\"G\" Oid=\"2.5.4.42\"/>" +
            "<Rdn Name=\"T\" Oid=\"2.5.4.12\"/><Rdn Name=\"OU\" Oid=\"2.5.4.11\"/><Rdn Name=\"O\" Oid=\"2.5.4.10\"/>" +
            "<Rdn Name=\"STREET\" Oid=\"2.5.4.9\"/><Rdn Name=\"L\" Oid=\"2.5.4.7\"/><Rdn Name=\"S\" Oid=\"2.5.4.8\"/>" +
            "<Rdn Name=\"C\" Oid=\"2.5.4.6\"/><Rdn Name=\"E\" Oid=\"1.2.840.113549.1.9.1\"/>" +
            "<Rdn Name=\"OGRN\" Oid=\"1.2.643.100.1\"/><Rdn Name=\"SNILS\" Oid=\"1.2.643.100.3\"/>" +
            "<Rdn Name=\"INNLE\" Oid=\"1.2.643.100.4\"/><Rdn Name=\"INN\" Oid=\"1.2.643.3.131.1.1\"/>" +
            "<Rdn Name=\"CA\" Oid=\"1.2.643.2.2.46.0.0\"/><Rdn Name=\"SubCA\" Oid=\"1.2.643.2.2.46.0.1\"/><Rdn Name=\"CrossCA\" Oid=\"1.2.643.2.2.46.0.2\"/>" +
            "</Rdns>" +
            "<Strings/>" +
            "<Templates>" +
            "<Template Name=\"CA\" Id=\"1.2.643.2.2.46.0.0\" SchemaVersion=\"2\" MinorRevision=\"0\" RootCA=\"true\"/>" +
            "<Template Name=\"SubCA\" Id=\"1.2.643.2.2.46.0.1\" SchemaVersion=\"2\" MinorRevision=\"0\" SubordinateCA=\"true\"/>" +
            "<Template Name=\"CrossCA\" Id=\"1.2.643.2.2.46.0.2\" SchemaVersion=\"2\" MinorRevision=\"0\" SubordinateCA=\"true\"/>" +
            "</Templates>" +
            "</Pki>";

        public Pki()
        {
            this.Templates = new Collection<PkiCertTemplate>();
            this.Rdns = new Collection<PkiOidValue>();
            this.Strings = new Collection<PkiStringValue>();
        }

        /// <summary>Политика по умолчанию: шаблоны ЦС (корневого, подчиненного, кросс), их пары имя-OID и обычные атрибуты имени.</summary>
        public static Pki DefaultPolicy
        {
            get { return FromXml(DefaultPolicyXml); }
        }

        public Collection<PkiCertTemplate> Templates { get; private set; }

        public Collection<PkiOidValue> Rdns { get; set; }

        public Collection<PkiStringValue> Strings { get; set; }

        public static Pki FromXml(string xml)
        {
            XElement root = PkiXml.Parse(xml, "Pki");
            var pki = new Pki();
            foreach (XElement rdn in root.Elements("Rdns").Elements("Rdn"))
            {
                pki.Rdns.Add(PkiOidValue.FromXml(rdn));
            }

            foreach (XElement text in root.Elements("Strings").Elements("String"))
            {
                pki.Strings.Add(PkiStringValue.FromXml(text));
            }

            foreach (XElement element in root.Elements("Templates").Elements("Template"))
            {
                PkiCertTemplate template = PkiCertTemplate.FromXml(element);
                template.Policy = pki;
                pki.Templates.Add(template);
            }

            return pki;
        }

        /// <summary>Шаблон по имени или OID (без учета регистра); null, если нет или имя пусто.</summary>
        public PkiCertTemplate FindTemplate(string templateNameOrOid)
        {
            if (string.IsNullOrEmpty(templateNameOrOid))
            {
                return null;
            }

            return this.Templates.FirstOrDefault(t =>
                string.Equals(t.Name, templateNameOrOid, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t.TemplateId, templateNameOrOid, StringComparison.OrdinalIgnoreCase));
        }

        public string ToXml()
        {
            return new XElement(
                "Pki",
                new XElement("Rdns", this.Rdns.Select(r => XElement.Parse(r.ToXml()))),
                new XElement("Strings", this.Strings.Select(s => XElement.Parse(s.ToXml()))),
                new XElement("Templates", this.Templates.Select(t => XElement.Parse(t.ToXml())))).ToString();
        }
    }
}
