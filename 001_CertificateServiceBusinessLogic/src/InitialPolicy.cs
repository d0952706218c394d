namespace CertificateService.BusinessLogic
{
    using System;
    using System.Globalization;
    using System.Security.Cryptography.X509Certificates;

    using CryptoPro.CertEncode;
    using CryptoPro.Configuration;
    using CertificateServiceProperties= CertificateService.BusinessLogic.Properties;

    /// <summary>
    /// Начальная политика обработки запросов для автономных ЦС КриптоПро УЦ.
    /// </summary>
    /// <requirements>
    /// <item source="CertificateService.InitialPolicy.OnRequestExtensions"/>
    /// </requirements>
    internal class InitialPolicy : DefaultPolicyAndManageModule
    {
        /// <summary>Имя политики обработки запросов.</summary>
        private const string PN = "Начальная политика обработки запросов";

        /// <summary>Описание политики обработки запросов.</summary>
        private const string PD = "Определяет обработку запросов на сертификат для автономных ЦС Крипто-Про УЦ.";

        /// <summary>
        ///  Общие точки опубликования CRL, прописанные в текущем свойстве CA.
        /// </summary>
        private readonly UrlPatternCollection crlPublicationURLs;

        /// <summary>
        ///  Общие точки опубликования сертификата, прописанные в текущем свойстве CA.
        /// </summary>
        private readonly UrlPatternCollection certPublicationURLs;

        /// <summary>
        /// Контроль расширения расширений запросов.
        /// </summary>
        private bool enableRequestExtensions;

        /// <summary>
        /// Initializes an instance of the InitialPolicy class.
        /// </summary>
        /// <param name="crlPublicationURLs">URL patterns collection.</param>
        /// <param name="certPublicationURLs">URL patterns collection.</param>
        public InitialPolicy(UrlPatternCollection crlPublicationURLs, UrlPatternCollection certPublicationURLs) 
            : base(PN, PD, Utility.ProductVersion)
        {
            this.crlPublicationURLs = crlPublicationURLs;
            this.certPublicationURLs = certPublicationURLs;
        }

        /// <summary>
        /// Устанавливает состав расширения в соответствии с серверной политикой.
        /// </summary>
        /// <param name="sp">Интерфейс управления политикой сервера.</param>
        /// <param name="extensionOid">оид расширения.</param>
        /// <requirements>
        /// <item source="CertificateService.InitialPolicy.OnRequestExtensions"/>
        /// </requirements>
        public static void SetServerOrigin(IServerPolicy sp, string extensionOid)
        {
            // Returns the stated extension the server already holds for this OID and marks it as
            // server-originated, so the request-extension pass in VerifyRequest no longer treats
            // it as coming from the request.
            var stated = sp.GetCertificateExtension(extensionOid);
            stated.Origin = ExtensionOrigin.Server;
        }

        /// <summary>
        /// Initializes this instance of the policy module.
        /// </summary>
        /// <param name="navigator">XML 
        /// navigator for policy module.
        /// The policy module can use this XmlNavigator for reading or writing its own 
        /// configuration data.</param>
        /// <param name="pkiPolicy">Reference to the CryptoPro.Configuration.Pki object.
        /// The Extensions property of the CryptoPro.Configuration.Pki object specifies 
        /// which extensions these policy modules can process.</param>
        /// <requirements>
        /// <item source="CertificateService.InitialPolicy.OnRequestExtensions"/>
        /// </requirements>
        public override void Initialize(IConfigEntryNavigator navigator, Pki pkiPolicy)
        {
            // Reads this module's own settings through the navigator. Any nonzero
            // EnableRequestExtensions value turns request-supplied extensions on, and zero turns
            // them off.
            CertificateServiceProperties.DefaultPoliciesSettings settings = CertificateServiceProperties.DefaultPoliciesSettings.GetSettings(navigator);
            this.enableRequestExtensions =
                settings.EnableRequestExtensions != 0;
        }

        /// <summary>
        /// Output configuration settings for policy module.
        /// </summary>
        /// <param name="sp">Интерфейс управления политикой сервера.</param>
        /// <param name="newRequest">Состояние запроса. True, если запрос новый.</param>
        /// <returns>Рекомендации по обработки запроса на сертификат.</returns>
        public override VerifyRequestDisposition VerifyRequest(
            IServerPolicy sp,
            bool newRequest)
        {
            // Управление расширениями запроса:
            foreach (string oid in sp.Extensions)
            {
                // Only extensions whose origin is Request are brought in line with the setting.
                // Extensions the server or another module added keep the state they already have.
                StatedX509Extension stated = sp.GetCertificateExtension(oid);
                if (stated.Enabled != this.enableRequestExtensions &&
                    stated.Origin == ExtensionOrigin.Request)
                {
                    // The criticality flag is passed back unchanged, so only the enabled state
                    // changes. The call is skipped when the state already matches.
                    sp.SetCertificateExtensionState(
                        oid,
                        stated.Critical,
                        this.enableRequestExtensions);
                }
            }

            // Необходимо добавить и включить расширения Authority key ID и Subject key ID
            this.UpdateAki(sp);
            // The subject key identifier comes after the authority key identifier. UpdateAki reads
            // the identifier from the issuer's certificate, so it does not depend on this step.
            this.UpdateSki(sp);

            // This module never withholds issuance. Failures reach the manager as exceptions,
            // which it turns into Failed.
            return VerifyRequestDisposition.Issue;
        }

        /// <summary>
        ///  Обновляет состав расширения Authority Key Identifier группы политик.
        /// </summary>
        /// <param name="sp">Интерфейс управления политикой сервера.</param>
        private void UpdateAki(IServerPolicy sp)
        {
            // When no signing certificate can be found, no authority key identifier is added. This
            // applies, for example, when the CA certificate itself is being built.
            X509Certificate2 signCert = ExtensionGetIssuerCertificate.GetSigningCert(sp);

            if (signCert == null)
            {
                // The subject key identifier is still handled after this early return, because
                // VerifyRequest calls UpdateSki on its own.
                return;
            }

            // Если есть Subject Key Identifier в сертификате издателя, в созданном расширении проставится keyid
            X509Extension akiTemplate = signCert.Extensions["2.5.29.14"];
            var extension = akiTemplate != null
                ? new X509AuthorityKeyIdentifierExtension(signCert)
                : new X509AuthorityKeyIdentifierExtension(signCert.PublicKey, X509SubjectKeyIdentifierHashAlgorithm.CapiSha1, null, null);

            sp.SetCertificateExtension(extension);
            // The extension is set as non-critical and enabled. This replaces whatever extension
            // with this OID the request carried.
            sp.SetCertificateExtensionState(extension.Oid.Value, false, true);
            // Marking the extension as Server means a later policy pass with request extensions
            // disabled will not switch it off.
            SetServerOrigin(sp, extension.Oid.Value);
            string message = string.Format(
                CultureInfo.CurrentCulture, "Добавлено расширение \"{0}\" в запрос {1}.", extension.Oid.Value, sp.GetRequestProperty("RequestID"));
            // The log message is written on every call, because the authority key identifier is
            // always replaced once a signing certificate exists.
            Logger.Instance.PulsePolicyLogMessage(Description, message);
        }

        /// <summary>
        ///  Обновляет состав расширения Subject Key Identifier группы политик.
        /// </summary>
        /// <param name="sp">Интерфейс управления политикой сервера.</param>
        private void UpdateSki(IServerPolicy sp)
        {
            // A subject key identifier from the request is kept with its value and criticality.
            // Without one, the identifier is derived from the subject public key and marked
            // non-critical.
            StatedX509Extension template = sp.GetCertificateExtension("2.5.29.14");
            var ski = template != null
                          ? new X509SubjectKeyIdentifierExtension(template, template.Critical)
                          : new X509SubjectKeyIdentifierExtension(ExtensionGetPublicKey.GetPublicKey(sp), false);
            sp.SetCertificateExtension(ski);
            // The extension is always forced to non-critical and enabled, even when the request
            // marked it critical.
            sp.SetCertificateExtensionState(ski.Oid.Value, false, true);
            SetServerOrigin(sp, ski.Oid.Value);

            // A log entry is written only when the extension is newly created, not when the
            // request already supplied it.
            if (template == null)
            {
                string message = string.Format(
                   CultureInfo.CurrentCulture, "Добавлено расширение \"{0}\" в запрос {1}.", ski.Oid.Value, sp.GetRequestProperty("RequestID"));
                Logger.Instance.PulsePolicyLogMessage(Description, message);
            }
        }

        /// <summary>
        ///  Обновляет Key Usage группы политик.
        /// </summary>
        /// <param name="sp">Интерфейс управления политикой сервера.</param>
        private void UpdateKeyUsage(IServerPolicy sp)
        {
            // Without a Key Usage extension in the request nothing is changed, so only requested
            // usages are narrowed.
            StatedX509Extension template = sp.GetCertificateExtension("2.5.29.15");
            if (template != null)
            {
                var keyUsage = new X509KeyUsageExtension(template, template.Critical);
                X509KeyUsageFlags keyUsages = keyUsage.KeyUsages;

                // Снимаются использования ключа Key Cert Sign и CRL Sign.
                keyUsages &= ~X509KeyUsageFlags.KeyCertSign;
                // Certificates issued through this path cannot sign certificates or CRLs. For
                // example, DigitalSignature | KeyCertSign becomes DigitalSignature.
                keyUsages &= ~X509KeyUsageFlags.CrlSign;
                // A Key Usage that asked only for certificate or CRL signing would end up empty,
                // so the request is rejected by throwing instead of being issued with no usages.
                if (keyUsages == X509KeyUsageFlags.None)
                {
                    string message = "В запросе присутствует неверно заданное расширение с oid-ом 2.5.29.15 (Key Usage).";
                    throw new InvalidOperationException(message);
                }

                var extension = new X509KeyUsageExtension(keyUsages, template.Critical);
                ExtensionSetEnabledCertificateExtension.SetEnabledCertificateExtension(sp, extension);
                SetServerOrigin(sp, extension.Oid.Value);

                // The template is never null inside this block, so the message always reads
                // "updated".
                string logMessage = string.Format(
                    CultureInfo.CurrentCulture, template == null ? "Добавлено расширение \"{0}\" в запросе {1}." : "Обновлено расширение \"{0}\" в запросе {1}.", extension.Oid.Value, sp.GetRequestProperty("RequestID"));
                logMessage += string.Format(
                    CultureInfo.CurrentCulture, ": KeyUsages = {0}.", Enum.Format(typeof(X509KeyUsageFlags), keyUsages, "g"));
                Logger.Instance.PulsePolicyLogMessage(Description, logMessage);
            }
        }
    }
}
