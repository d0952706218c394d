// Stand-in for the outside library CryptoPro.Configuration (not available here): a value of a template extension: <Default>/<Allowed Critical=".." Tag="..">Base64 DER</Allowed>, or KeyUsage="..", Eku="..".
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// Значение расширения шаблона: DER-кодировка значения (Base64 в тексте элемента), либо
    /// атрибут KeyUsage="DigitalSignature, KeyEncipherment", либо Eku="OID, OID"; Tag - метка, по
    /// которой запрос выбирает значение (атрибут CpRaExtensions "oid=метка").
    /// </summary>
    public class PkiTemplateExtensionValue
    {
        protected PkiTemplateExtensionValue(string oid, bool critical, string tag, byte[] value)
        {
            this.Oid = oid;
            this.Critical = critical;
            this.Tag = tag;
            this.Value = value;
        }

        public string Oid { get; private set; }

        public bool Critical { get; private set; }

        public string Tag { get; private set; }

        /// <summary>DER-кодировка значения расширения или null.</summary>
        public byte[] Value { get; private set; }

        /// <summary>Расширение с этим значением; null, если значения нет.</summary>
        public virtual X509Extension GetExtension()
        {
            return this.Value == null ? null : new X509Extension(this.Oid, this.Value, this.Critical);
        }

        internal static PkiTemplateExtensionValue FromXml(XElement element, string oid)
        {
            bool critical = PkiXml.Bool(element, "Critical");
            string tag = PkiXml.Text(element, "Tag");
            byte[] value = PkiXml.Base64(element);
            string keyUsage = PkiXml.Text(element, "KeyUsage");
            string eku = PkiXml.Text(element, "Eku");
            if (keyUsage != null)
            {
                value = new X509KeyUsageExtension(new PkiKeyUsageValue(keyUsage).GetFlags(), critical).RawData;
            }
            else if (eku != null)
            {
                var oids = new OidCollection();
                foreach (string item in eku.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
                {
                    oids.Add(new Oid(item));
                }

                value = new X509EnhancedKeyUsageExtension(oids, critical).RawData;
            }

            return oid == "2.5.29.16"
                ? new PkiCertTemplatePrivateKeyValidity(oid, critical, tag, value)
                : new PkiTemplateExtensionValue(oid, critical, tag, value);
        }
    }
}
