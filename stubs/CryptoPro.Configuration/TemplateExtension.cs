// Stand-in for the outside library CryptoPro.Configuration (not available here): an extension of a certificate template: <Extension Oid=".." AddAlways=".." RequiredInRequest=".." PriorityRequest=".." AllowArbitraryValue=".."> with <Default> and <Allowed> values.
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using CryptoPro.Native;

namespace CryptoPro.Configuration
{
    public class TemplateExtension
    {
        private TemplateExtension()
        {
            this.AllowedValues = new Collection<PkiTemplateExtensionValue>();
        }

        public Oid Oid { get; private set; }

        /// <summary>Добавлять расширение, даже если запрос в решении не участвовал.</summary>
        public bool AddAlways { get; private set; }

        /// <summary>Запрос обязан содержать расширение (или метку) с допустимым значением.</summary>
        public bool RequiredInRequest { get; private set; }

        /// <summary>Значение из запроса важнее значения шаблона.</summary>
        public bool PriorityRequest { get; private set; }

        /// <summary>Любое значение из запроса допустимо.</summary>
        public bool AllowArbitraryValue { get; private set; }

        public Collection<PkiTemplateExtensionValue> AllowedValues { get; private set; }

        public PkiTemplateExtensionValue DefaultValue { get; private set; }

        /// <summary>У расширения есть значение; иначе оно добавляется пустым (NULL).</summary>
        public bool HaveValue
        {
            get { return this.DefaultValue != null || this.AllowedValues.Count > 0 || this.AllowArbitraryValue; }
        }

        /// <summary>Расширение без значения: значение - DER NULL.</summary>
        public static X509Extension GetEmptyExtension(Oid oid)
        {
            Guard.IsNotNull(oid, "oid");
            return new X509Extension(oid, new byte[] { 0x05, 0x00 }, false);
        }

        /// <summary>Может ли запрос повлиять на значение (свое значение или метка).</summary>
        public bool HaveAdditionalSettings()
        {
            return this.RequiredInRequest || this.PriorityRequest || this.AllowArbitraryValue || this.AllowedValues.Count > 0;
        }

        public bool IsTagAllowed(string tag)
        {
            return this.AllowedValues.Any(v => string.Equals(v.Tag, tag));
        }

        /// <summary>Совпадает ли DER-значение с одним из допустимых.</summary>
        public bool IsValueAllowed(byte[] rawData)
        {
            return rawData != null && this.AllowedValues.Any(v => v.Value != null && v.Value.SequenceEqual(rawData));
        }

        internal static TemplateExtension FromXml(XElement element)
        {
            string oid = PkiXml.Text(element, "Oid");
            var result = new TemplateExtension
            {
                Oid = new Oid(oid),
                AddAlways = PkiXml.Bool(element, "AddAlways"),
                RequiredInRequest = PkiXml.Bool(element, "RequiredInRequest"),
                PriorityRequest = PkiXml.Bool(element, "PriorityRequest"),
                AllowArbitraryValue = PkiXml.Bool(element, "AllowArbitraryValue"),
            };
            XElement defaultValue = element.Element("Default");
            result.DefaultValue = defaultValue == null ? null : PkiTemplateExtensionValue.FromXml(defaultValue, oid);
            foreach (XElement allowed in element.Elements("Allowed"))
            {
                result.AllowedValues.Add(PkiTemplateExtensionValue.FromXml(allowed, oid));
            }

            return result;
        }
    }
}
