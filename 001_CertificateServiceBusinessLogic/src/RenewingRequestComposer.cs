/*
 * Produces the extension set for a CA renewal or cross-certification request by running the PKI
 * policy modules against a synthetic request. GetTemplateExtensions builds a template from the
 * instance settings through FormatReqTemplate and initializes the modules with it. It then fills a
 * CertReqServerPolicy with the subject name, the requester profile and the template attributes,
 * and lets the modules verify the request. After that it can append a directory name to the
 * subject alternative name, and for cross requests it copies the template's private key usage
 * period. CreateCAVersionExtension separately encodes the key and certificate version numbers.
 */
using CryptoPro.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.CertEncode;

namespace CertificateService.BusinessLogic
{
    using Settings = CertificateService.BusinessLogic.Properties.InstanceSettings;

    public static class RenewingRequestComposer
    {
        /// <summary>
        /// These are the default template identifiers used when the caller passes none: root CA,
        /// subordinate CA and cross CA, in that order.
        /// </summary>
        public const string TemplateCA = "1.2.643.2.2.46.0.0";
        public const string TemplateSubCA = "1.2.643.2.2.46.0.1";
        public const string TemplateCrossCA = "1.2.643.2.2.46.0.2";

        public static X509ExtensionCollection GetTemplateExtensions(
            string templateId, IConfigEntryNavigator navigator,
            byte[] rawSubjectName, byte[] rawSanDirectoryName, bool appendRawSanDirectoryName, bool isCross)
        {
            // The settings decide root versus subordinate and which extension XML seeds the
            // template.
            Settings settings = Settings.GetSettings(navigator);

            PkiCertTemplate policyTemplate = FormatReqTemplate(templateId, settings, isCross);
            var templatePolicyProvider = new TemplatePolicyProvider(policyTemplate, navigator);
            using (var policyManager = new ModuleManager())
            {
                policyManager.InitializePolicies(templatePolicyProvider);

                // The request carries an issue time of now and an unbounded NotAfter as
                // certificate properties for the modules to see.
                var request = new CertReqServerPolicy();
                ((IServerPolicy)request).SetCertificateProperty("IssueDateTime", DateTimeOffset.Now);
                ((IServerPolicy)request).SetCertificateProperty("NotAfter", DateTimeOffset.MaxValue);
                request.SetRequestAttribute("CertificateTemplate", policyTemplate.TemplateId);
                request.SetRequestProperty("Request.RawName", rawSubjectName);
                // The requester profile is decoded from rawSanDirectoryName even when
                // appendRawSanDirectoryName is false, and it is passed Base64-encoded as a request
                // attribute.
                ProfileAttributes profileAttributes = new ProfileAttributes(new DistinguishedNameDecoder(new X500DistinguishedName(rawSanDirectoryName)));
                request.SetRequestAttribute("CpRaRequesterProfile", Convert.ToBase64String(ProfileEncoding.Binary.Encode(profileAttributes)));

                IServerPolicy serverPolicy = request;
                serverPolicy.SetCertificateExtension(new X509EnrollCertTypeExtension(policyTemplate.Name, false));
                bool renewingRequest = false;
                var modulesDisposition = policyManager.Verify(serverPolicy, renewingRequest);
                // Any disposition other than NoProcessingRequired aborts, with the modules' last
                // error as the inner exception.
                if (modulesDisposition != VerifyRequestDisposition.NoProcessingRequired)
                {
                    throw new InvalidOperationException("Ошибка выполнения модулей политики PKI.", policyManager.GetLastError());                    
                }

                if (appendRawSanDirectoryName)
                {
                    var generalName = new GeneralName(new X500DistinguishedName(rawSanDirectoryName));
                    var ext = serverPolicy.GetCertificateExtension("2.5.29.17");
                    X509SubjectAlternativeNameExtension sanExtension = null;
                    if (ext == null)
                    {
                        var sanNames = new GeneralNameCollection();
                        sanNames.Add(generalName);
                        sanExtension = new X509SubjectAlternativeNameExtension(sanNames, false);
                    }
                    else
                    {
                        var sanExt = new X509SubjectAlternativeNameExtension(ext, ext.Critical);
                        var sanNames = new GeneralNameCollection();
                        sanNames.AddRange(sanExt.SubjectAlternativeName);
                        sanNames.Add(generalName);
                        sanExtension = new X509SubjectAlternativeNameExtension(sanNames, ext.Critical);
                    }

                    serverPolicy.SetCertificateExtension(sanExtension);
                }

                if (isCross)
                {
                    var pkupExt = policyTemplate.Extensions.SingleOrDefault(x => x.Oid.Value.Equals("2.5.29.16", StringComparison.OrdinalIgnoreCase));
                    if (pkupExt != null)
                    {
                        var pkupTemplateValue = pkupExt.DefaultValue as PkiCertTemplatePrivateKeyValidity;
                        // Only a value that is set is copied, and it keeps the template's
                        // criticality.
                        if (pkupTemplateValue.Value != null)
                        {
                            serverPolicy.SetCertificateExtension(new X509Extension("2.5.29.16", pkupTemplateValue.Value, pkupTemplateValue.Critical));
                        }
                    }
                }

                // The result holds the extensions on the request after the modules ran and after
                // the additions above.
                return request.GetExtensions();
            }
        }

        public static X509CAVersionExtension CreateCAVersionExtension(int privateKeyVersionId, int certVersionId)
        {
            // CertRevision takes certVersionId first, the reverse of this method's parameter
            // order, and the extension is non-critical.
            var certRevision = new CertRevision(certVersionId, privateKeyVersionId);
            return new X509CAVersionExtension(certRevision.ToCAVersion(), false);
        }

        private static PkiCertTemplate FormatReqTemplate(string templateId, Settings settings, bool isCross)
        {
            // Cross requests seed the template from CrossExtensions and all others from
            // RenewallExtensions; an empty setting gives a blank template.
            string renewPolicyExtensions = isCross ? settings.CrossExtensions : settings.RenewallExtensions;
            PkiCertTemplate template = !string.IsNullOrEmpty(renewPolicyExtensions) ? PkiCertTemplate.FromXml(renewPolicyExtensions) : new PkiCertTemplate();

            // An explicit templateId wins; otherwise cross gives TemplateCrossCA, a root gives
            // TemplateCA and a subordinate gives TemplateSubCA. For example, isCross false with
            // IsRoot true gives 1.2.643.2.2.46.0.0.
            template.TemplateId = !string.IsNullOrEmpty(templateId) 
                ? templateId 
                : isCross 
                    ? TemplateCrossCA 
                    : settings.IsRoot ? TemplateCA : TemplateSubCA;
            template.GeneralEnrollmentIsRootCA = settings.IsRoot;
            template.GeneralEnrollmentIsSubordinateCA = !settings.IsRoot;
            template.Policy = Pki.DefaultPolicy;

            // Schema version and minor revision are copied from the matching default-policy
            // template, or fall back to 1 and 0 when none matches.
            var defaultTemplate = Pki.DefaultPolicy.Templates.SingleOrDefault(x => x.TemplateId.Equals(template.TemplateId));
            if (defaultTemplate != null)
            {
                template.SchemaVersion = defaultTemplate.SchemaVersion;
                template.MinorRevision = defaultTemplate.MinorRevision;
            }
            else
            {
                template.SchemaVersion = 1;
                template.MinorRevision = 0;
            }

            return template;
        }
    }
}
