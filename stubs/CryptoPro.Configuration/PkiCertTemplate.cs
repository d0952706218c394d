// Stand-in for the outside library CryptoPro.Configuration (not available here): a certificate template of the PKI policy, read from its <Template> XML.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// Шаблон сертификата. XML:
    /// &lt;Template Name=".." Id="OID" SchemaVersion="2" MinorRevision="0" RootCA="false"
    /// SubordinateCA="false" PathLength=".." OcspNoCheck="false" ApplicationPolicy="false"
    /// InhibitAnyPolicy=".."&gt; с элементами SubjectName, SubjectAltName, ValidityPeriod,
    /// ValidityStartDate, ValidityExpirationDate, PrivateKeyValidityPeriod,
    /// PrivateKeyValidityExpirationDate, KeyUsage, KeyPurpose*, CertPurpose*, Critical*,
    /// CrlDistributionPoint*, AuthorityInfoAccess*, SubjectSignTool, IssuerSignTool,
    /// CustomExtension*, Extension* (см. классы значений).
    /// </summary>
    public class PkiCertTemplate
    {
        private static readonly Regex OidPattern = new Regex(@"^[0-2](\.(0|[1-9][0-9]*))+$");

        private XElement source;

        private string name;

        public PkiCertTemplate()
        {
            this.Name = string.Empty;
            this.TemplateId = string.Empty;
            this.CertPurpose = new Collection<PkiPurposeValue>();
            this.KeyPurpose = new Collection<PkiPurposeValue>();
            this.CriticalExtension = new StringCollection();
            this.CustomExtension = new Collection<PkiCustomExtension>();
            this.Extensions = new Collection<TemplateExtension>();
            this.ExtensionAuthorityInfoAccess = new StringCollection();
            this.ExtensionCrlDistributionPoints = new StringCollection();
        }

        /// <summary>Имя шаблона; шаблон без своего имени носит имя шаблона с тем же OID в своей политике.</summary>
        public string Name
        {
            get
            {
                PkiCertTemplate named = string.IsNullOrEmpty(this.name) && this.Policy != null
                    ? this.Policy.Templates.FirstOrDefault(t => !string.IsNullOrEmpty(t.name) && t.TemplateId == this.TemplateId)
                    : null;
                return named != null ? named.name : this.name;
            }

            private set
            {
                this.name = value;
            }
        }

        /// <summary>OID шаблона (расширение 1.3.6.1.4.1.311.21.7).</summary>
        public string TemplateId { get; set; }

        public int SchemaVersion { get; set; }

        public int MinorRevision { get; set; }

        public bool GeneralEnrollmentIsRootCA { get; set; }

        public bool GeneralEnrollmentIsSubordinateCA { get; set; }

        public bool IsCA
        {
            get { return this.GeneralEnrollmentIsRootCA || this.GeneralEnrollmentIsSubordinateCA; }
        }

        /// <summary>Политика, в которую входит шаблон.</summary>
        public Pki Policy { get; set; }

        public PkiSubjectNameTemplate SubjectName { get; private set; }

        public PkiSubjectAltNameTemplate ExtensionSubjectAltName { get; private set; }

        public PkiPeriodValue ValidityPeriod { get; private set; }

        public PkiDateValue ValidityStartDate { get; private set; }

        public PkiDateValue ValidityExpirationDate { get; private set; }

        public PkiPeriodValue PrivateKeyValidityPeriod { get; private set; }

        public PkiDateValue PrivateKeyValidityExpirationDate { get; private set; }

        public PkiKeyUsageValue KeyUsage { get; private set; }

        public Collection<PkiPurposeValue> KeyPurpose { get; private set; }

        public Collection<PkiPurposeValue> CertPurpose { get; private set; }

        /// <summary>OID расширений, которые помечаются критичными.</summary>
        public StringCollection CriticalExtension { get; private set; }

        public StringCollection ExtensionCrlDistributionPoints { get; private set; }

        public StringCollection ExtensionAuthorityInfoAccess { get; private set; }

        public int? ExtensionBasicConstraintsPathLength { get; private set; }

        public string ExtensionSubjectSignTool { get; private set; }

        public PkiIssuerSignTool ExtensionIssuerSignTool { get; private set; }

        public Collection<PkiCustomExtension> CustomExtension { get; private set; }

        public Collection<TemplateExtension> Extensions { get; private set; }

        public bool EnrollmentAddOcspNocheck { get; private set; }

        public bool PkiCertificateApplicationPolicy { get; private set; }

        /// <summary>Значение InhibitAnyPolicy (int) или null.</summary>
        public object InhibitAnyPolicy { get; private set; }

        public static PkiCertTemplate FromXml(string xml)
        {
            return FromXml(PkiXml.Parse(xml, "Template"));
        }

        /// <summary>XML шаблона (исходный, с текущими значениями изменяемых свойств).</summary>
        public string ToXml()
        {
            var element = new XElement(this.source ?? new XElement("Template", new XAttribute("Name", this.Name)));
            element.SetAttributeValue("Id", this.TemplateId);
            element.SetAttributeValue("SchemaVersion", this.SchemaVersion);
            element.SetAttributeValue("MinorRevision", this.MinorRevision);
            element.SetAttributeValue("RootCA", this.GeneralEnrollmentIsRootCA ? "true" : null);
            element.SetAttributeValue("SubordinateCA", this.GeneralEnrollmentIsSubordinateCA ? "true" : null);
            return element.ToString();
        }

        public PkiCertTemplateValidationResult Validate()
        {
            if (string.IsNullOrEmpty(this.Name))
            {
                return this.Error(PkiCertTemplateValidationError.EmptyName, "не задано имя");
            }

            if (string.IsNullOrEmpty(this.TemplateId) || !OidPattern.IsMatch(this.TemplateId))
            {
                return this.Error(PkiCertTemplateValidationError.InvalidTemplateId, "идентификатор \"" + this.TemplateId + "\" не является OID");
            }

            if (!this.IsCA && this.SubjectName == null)
            {
                return this.Error(PkiCertTemplateValidationError.NoSubjectName, "не задано имя субъекта");
            }

            if ((this.ValidityPeriod != null && this.ValidityPeriod.Value <= 0) ||
                (this.PrivateKeyValidityPeriod != null && this.PrivateKeyValidityPeriod.Value <= 0))
            {
                return this.Error(PkiCertTemplateValidationError.InvalidPeriod, "период действия должен быть больше нуля");
            }

            foreach (var extension in this.Extensions)
            {
                if (!OidPattern.IsMatch(extension.Oid.Value ?? string.Empty))
                {
                    return this.Error(PkiCertTemplateValidationError.InvalidExtension, "неверный OID расширения \"" + extension.Oid.Value + "\"");
                }

                foreach (var value in extension.AllowedValues.Concat(new[] { extension.DefaultValue }).Where(v => v != null && v.Value != null))
                {
                    try
                    {
                        Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(value.Value);
                    }
                    catch (Exception)
                    {
                        return this.Error(PkiCertTemplateValidationError.InvalidExtension, "значение расширения " + extension.Oid.Value + " не является DER");
                    }
                }
            }

            return new PkiCertTemplateValidationResult(this.Name, PkiCertTemplateValidationError.NoError, null);
        }

        internal static PkiCertTemplate FromXml(XElement element)
        {
            var template = new PkiCertTemplate
            {
                source = new XElement(element),
                Name = PkiXml.Text(element, "Name") ?? string.Empty,
                TemplateId = PkiXml.Text(element, "Id") ?? string.Empty,
                SchemaVersion = PkiXml.Int(element, "SchemaVersion") ?? 1,
                MinorRevision = PkiXml.Int(element, "MinorRevision") ?? 0,
                GeneralEnrollmentIsRootCA = PkiXml.Bool(element, "RootCA"),
                GeneralEnrollmentIsSubordinateCA = PkiXml.Bool(element, "SubordinateCA"),
                ExtensionBasicConstraintsPathLength = PkiXml.Int(element, "PathLength"),
                EnrollmentAddOcspNocheck = PkiXml.Bool(element, "OcspNoCheck"),
                PkiCertificateApplicationPolicy = PkiXml.Bool(element, "ApplicationPolicy"),
                InhibitAnyPolicy = PkiXml.Int(element, "InhibitAnyPolicy"),
                SubjectName = PkiSubjectNameTemplate.FromXml(element.Element("SubjectName")),
                ExtensionSubjectAltName = PkiSubjectAltNameTemplate.FromXml(element.Element("SubjectAltName")),
                ValidityPeriod = PkiPeriodValue.FromXml(element.Element("ValidityPeriod")),
                ValidityStartDate = PkiDateValue.FromXml(element.Element("ValidityStartDate")),
                ValidityExpirationDate = PkiDateValue.FromXml(element.Element("ValidityExpirationDate")),
                PrivateKeyValidityPeriod = PkiPeriodValue.FromXml(element.Element("PrivateKeyValidityPeriod")),
                PrivateKeyValidityExpirationDate = PkiDateValue.FromXml(element.Element("PrivateKeyValidityExpirationDate")),
                ExtensionSubjectSignTool = element.Element("SubjectSignTool") == null ? null : element.Element("SubjectSignTool").Value,
                ExtensionIssuerSignTool = PkiIssuerSignTool.FromXml(element.Element("IssuerSignTool")),
                CriticalExtension = PkiXml.Texts(element, "Critical"),
                ExtensionCrlDistributionPoints = PkiXml.Texts(element, "CrlDistributionPoint"),
                ExtensionAuthorityInfoAccess = PkiXml.Texts(element, "AuthorityInfoAccess"),
            };
            template.KeyUsage = element.Element("KeyUsage") == null ? null : new PkiKeyUsageValue(element.Element("KeyUsage").Value);
            foreach (string purpose in PkiXml.Texts(element, "KeyPurpose"))
            {
                template.KeyPurpose.Add(new PkiPurposeValue(purpose));
            }

            foreach (string purpose in PkiXml.Texts(element, "CertPurpose"))
            {
                template.CertPurpose.Add(new PkiPurposeValue(purpose));
            }

            foreach (XElement custom in element.Elements("CustomExtension"))
            {
                template.CustomExtension.Add(PkiCustomExtension.FromXml(custom));
            }

            foreach (XElement extension in element.Elements("Extension"))
            {
                template.Extensions.Add(TemplateExtension.FromXml(extension));
            }

            return template;
        }

        private PkiCertTemplateValidationResult Error(PkiCertTemplateValidationError error, string detail)
        {
            return new PkiCertTemplateValidationResult(this.Name, error, detail);
        }
    }
}
