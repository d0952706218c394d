using CertificateService.BusinessLogic.Properties;
using CryptoPro.CertEncode;
using CryptoPro.Configuration;
using CryptoPro.Native;
using CryptoPro.Native.CertSrv;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Выдает запросы на сертификат корневовых ЦС.
    /// </summary>
    public class RootIssuingPolicy : DefaultPolicyAndManageModule
    {
        /// <summary>
        /// Понятное название политики.
        /// </summary>
        private const String PN = "Модуль политики Крипто-Про для обработки сертификатов корневых ЦС";

        /// <summary>
        /// Подробное описание политики.
        /// </summary>
        private const String PD = "Обрабатывает запросы на сертификаты корневых центров сертификации";

        /// <summary>
        /// Определяет, срок действия сертификата.
        /// </summary>
        private readonly VariableTimeSpan rootCertValidity;

        /// <summary>
        /// Определяет, срок действия закрытого ключа корневого ЦС.
        /// </summary>
        private readonly VariableTimeSpan rootPrivateKeyValidity;

        /// <summary>
        /// Создает новый экземпляр класса RootIssuingPolicy.
        /// </summary>
        /// <param name="rootCertValidity">
        /// Определяет, сколько (<see cref="VariableTimeSpan.UnitCount" />)
        /// <see cref="VariableTimeSpan.Unit"/>, будет действителен
        /// сертификат корневого ЦС.
        /// </param>
        /// <param name="rootPrivateKeyValidity">
        /// Определяет, сколько (<see cref="VariableTimeSpan.UnitCount" />)
        /// <see cref="VariableTimeSpan.Unit"/>, будет действителен
        /// закрытый ключ корневого ЦС.
        /// </param>
        /// <param name="capolicy"></param>
        public RootIssuingPolicy(
            VariableTimeSpan rootCertValidity,
            VariableTimeSpan rootPrivateKeyValidity,
            CAPolicySettings capolicy)
            : base(PN, PD, Utility.ProductVersion)
        {
            Guard.IsNotNull(capolicy, "capolicy");
            Guard.IsNotNull(rootCertValidity, "rootCertValidity");
            Guard.IsNotNull(rootPrivateKeyValidity, "rootPrivateKeyValidity");

            this.rootCertValidity = rootCertValidity;
            this.rootPrivateKeyValidity = rootPrivateKeyValidity;
            this.Settings = capolicy;
        }

        /// <summary>
        /// Настройки политики ЦС.
        /// </summary>
        private CAPolicySettings Settings { get; set; }
       
        /// <summary>
        /// Устанавливает конфигурацию модуля.
        /// </summary>
        /// <param name="navigator">
        /// Объект, необходимый для доступа к конфигурации модуля.
        /// </param>
        /// <param name="pkiPolicy">
        /// Данные политики из секции <pki:policy>, описанной в файле 
        /// certbd.inf.
        /// </param>
        public override void Initialize(IConfigEntryNavigator navigator, Pki pkiPolicy)
        {
        }

        /// <summary>
        /// Проверяет запрос на сертификат.
        /// </summary>
        /// <param name="sp">
        /// Обрабатываемый запрос на сертификат.
        /// </param>
        /// <param name="newRequest">
        /// Значение параметра равно <c>true</c>, если запрос на сертификат
        /// получен из мастера регистрации; <c>false</c>, в противном случае.
        /// </param>
        /// <returns>
        /// Возвращает <see cref="VerifyRequestDisposition.Issue"/>.
        /// </returns>
        public override VerifyRequestDisposition VerifyRequest(IServerPolicy sp, bool newRequest)
        {
            // Extensions are set first and the enabled and critical states are applied last, so
            // the settings in CAPolicy override every state set earlier.
            this.UpdateKeyUsageExtension(sp);
            this.UpdateSkiAndAkiExtension(sp);
            UpdateCdpExtension(sp);
            UpdateAiaExtension(sp);
            UpdateCertificateValidity(sp);
            UpdateRawExtensions(sp);

            this.UpdateAndEnableExtension(sp, this.Settings.BasicConstraintsExtension);
            this.UpdateAndEnableExtension(sp, this.Settings.EnhancedKeyUsageExtension);
            
            // Subject alternative name is enabled only if the request already contains it;
            // EnableExtension does nothing otherwise.
            this.EnableExtension(sp, "2.5.29.17");
            // Включаем расширение версии ЦС
            this.EnableExtension(sp, "1.3.6.1.4.1.311.21.1");

            // AD Cert Services Template
            this.DisableExtension(sp, "1.3.6.1.4.1.311.20.2");

            // Must run after all updates so the configured enable rules see every extension added
            // above.
            UpdateExtensionEnabledStatus(sp);
            // Only ever raises criticality and only for enabled extensions; an extension already
            // critical is never lowered here.
            UpdateExtensionCriticalStatus(sp);

            return VerifyRequestDisposition.Issue;
        }


        /// <summary>
        /// Обновляет расширение и включает его в запрос.
        /// </summary>
        /// <param name="sp">
        /// Обрабатываемый запрос на сертификат.
        /// </param>
        /// <param name="extension">
        /// Новое расширение.
        /// </param>
        private void UpdateAndEnableExtension(IServerPolicy sp, X509Extension extension)
        {
            // A setting left unconfigured (null) is silently skipped.
            if (null == extension)
                return;

            sp.SetCertificateExtension(extension);
            EnableExtension(sp, extension.Oid.Value);
        }

        /// <summary>
        /// Включает в запрос на сертификат указанное расширение.
        /// </summary>
        /// <param name="sp">
        /// ОБрабатываемый запрос на сертификат.
        /// </param>
        /// <param name="extensionOid">
        /// ИД расширения.
        /// </param>
        private void EnableExtension(IServerPolicy sp, String extensionOid)
        {
            // Absent extensions are skipped, so enabling never creates an extension and never
            // throws for an unknown OID.
            if (false == sp.Extensions.Contains(extensionOid))
            {
                return;
            }
            X509Extension extension = sp.GetCertificateExtension(extensionOid);
            sp.SetCertificateExtensionState(extension.Oid.Value, extension.Critical, true);

            const String logMessageTemplate = "Включено расширение \"{0}\" в запрос {1}.";
            // The request ID goes into the log line only; a null ID still formats.
            Object requestId = sp.GetRequestProperty("RequestID");
            String logMessage = String.Format(CultureInfo.CurrentCulture, logMessageTemplate, extensionOid, requestId);
            Logger.Instance.PulsePolicyLogMessage(Description, logMessage);
        }

        /// <summary>
        /// Отключает в запросе на сертификат указанное расширение.
        /// </summary>
        /// <param name="sp">
        /// ОБрабатываемый запрос на сертификат.
        /// </param>
        /// <param name="extensionOid">
        /// ИД расширения.
        /// </param>
        private void DisableExtension(IServerPolicy sp, String extensionOid)
        {
            // Same presence check as EnableExtension, so disabling an absent OID does nothing.
            if (false == sp.Extensions.Contains(extensionOid))
            {
                return;
            }
            X509Extension extension = sp.GetCertificateExtension(extensionOid);
            sp.SetCertificateExtensionState(extension.Oid.Value, extension.Critical, false);

            const String LogMessageTemplate = "Отключено расширение \"{0}\" в запрос {1}.";
            Object requestId = sp.GetRequestProperty("RequestID");
            String logMessage = String.Format(CultureInfo.CurrentCulture, LogMessageTemplate, extensionOid, requestId);
            Logger.Instance.PulsePolicyLogMessage(Description, logMessage);
        }

        /// <summary>
        /// Обновляет расширение SKI и AKI, исходя из настроек, и включает
        /// их в запрос на сертификат.
        /// </summary>
        /// <param name="sp">
        /// Обрабатываемый запрос на сертификат.
        /// </param>
        private void UpdateSkiAndAkiExtension(IServerPolicy sp)
        {
            PublicKey publicKey = sp.GetPublicKey();

            // Both identifiers come from the subject's own public key, which for a root
            // certificate is also the issuer key.
            bool skiDisabled = false == this.Settings.IsExtensionEnabled("2.5.29.14");
            bool akiEnabled = this.Settings.IsExtensionEnabled("2.5.29.35");

            // At least one of SKI and AKI must stay enabled; with both off the request is
            // rejected.
            if (skiDisabled && false == akiEnabled)
            {
                throw new InvalidOperationException("Настройки несовместимы: отключены и AKI, и SKI");
            }

            if (false == skiDisabled)
            {
                X509SubjectKeyIdentifierExtension skiExtension = new X509SubjectKeyIdentifierExtension(publicKey, false);
                this.UpdateAndEnableExtension(sp, skiExtension);
            }

            if (akiEnabled)
            {
                // The AKI is built from the request key with no issuer name or serial, matching a
                // self-signed root; its key identifier is hashed as the SKI's, so the two are equal.
                X509AuthorityKeyIdentifierExtension akiExtension = new X509AuthorityKeyIdentifierExtension(publicKey, X509SubjectKeyIdentifierHashAlgorithm.Sha1, null, null);
                this.UpdateAndEnableExtension(sp, akiExtension);
            }
        }

        /// <summary>
        /// Обновляет расширение кеуюсаге, исходя из настроек, и включает его в запрос на сертификат.
        /// </summary>
        /// <param name="sp">
        /// Обрабатываемый запрос на сертификат.
        /// </param>
        private void UpdateKeyUsageExtension(IServerPolicy sp)
        {
            X509KeyUsageExtension keyUsageExtension = this.Settings.KeyUsageExtension;
            this.UpdateAndEnableExtension(sp, keyUsageExtension);
        }

        /// <summary>
        /// Enables or disables every extension in the request according to CAPolicy settings.
        /// </summary>
        private void UpdateExtensionEnabledStatus(IServerPolicy sp)
        {
            StringCollection extensions = sp.Extensions;
            foreach (String extensionOid in extensions)
            {
                Boolean isEnable = this.Settings.IsExtensionEnabled(extensionOid);
                if (false == isEnable)
                {
                    this.DisableExtension(sp, extensionOid);
                }
                else
                {
                    EnableExtension(sp, extensionOid);
                }
            }
        }

        /// <summary>
        /// Raises to critical the extensions that are both enabled and configured as critical.
        /// </summary>
        private void UpdateExtensionCriticalStatus(IServerPolicy sp)
        {
            StringCollection extensions = sp.Extensions;
            foreach (String extensionOid in extensions)
            {
                Boolean isEnable = this.Settings.IsExtensionEnabled(extensionOid);
                if (isEnable)
                {
                    Boolean isCritical = this.Settings.IsExtensionCritical(extensionOid);
                    if (isCritical)
                    {
                        sp.SetCertificateExtensionState(extensionOid, true, true);
                    }
                }
            }
        }

        /// <summary>
        /// Обновляет срок действия запрашиваемого сертификата, исходя из настроек.
        /// </summary>
        /// <param name="sp">
        /// Обрабатываемый запрос на сертификат.
        /// </param>
        private void UpdateCertificateValidity(IServerPolicy sp)
        {
            // The certificate period runs from NotBefore for rootCertValidity.
            var validAge = new ValidAge(this.rootCertValidity);
            sp.SetCertificateProperty("NotBefore", validAge.NotBefore);
            sp.SetCertificateProperty("NotAfter", validAge.NotAfter);

            // NOTE: всегда выставляем расширение PrivateKeyUsagePeriod; если
            // срок действия закрытого ключа не задан, он равен сроку действия сертификата
            var privateValidAge = rootPrivateKeyValidity.UnitCount > 0
                ? new ValidAge(validAge.NotBefore, rootPrivateKeyValidity)
                : validAge;

            // The extension is always added and marked non-critical.
            var x509PrivateKeyUsagePeriodExtension = new X509PrivateKeyUsagePeriodExtension(
                privateValidAge.NotBefore,
                privateValidAge.NotAfter, false /* по аналогии с Microsoft */);
            UpdateAndEnableExtension(sp, x509PrivateKeyUsagePeriodExtension);
        }

        /// <summary>
        /// Обновляет расширение CDP, исходя из настроек, и включает его в запрос на сертификат.
        /// </summary>
        /// <param name="sp">
        /// Обрабатываемый запрос на сертификат.
        /// </param>
        private void UpdateCdpExtension(IServerPolicy sp)
        {
            var cdpUrls = this.Settings.CRLDistributionPointUrls;
            // Null or empty URL lists leave the request's CDP untouched.
            if (null == cdpUrls || 0 == cdpUrls.Count)
                return;

            // The true argument and the false one in UpdateAiaExtension select different
            // substitution modes for CDP and AIA URLs.
            var urlUtil = new UrlPatternSubstitute(sp, true);
            var cdpExtension = urlUtil.ToCdpExtension(cdpUrls);
            this.UpdateAndEnableExtension(sp, cdpExtension);
        }

        /// <summary>
        /// Обновляет расширение AIA, исходя из настроек, и включает его в запрос на сертификат.
        /// </summary>
        /// <param name="sp">
        /// Обрабатываемый запрос на сертификат.
        /// </param>
        private void UpdateAiaExtension(IServerPolicy sp)
        {
            var aiaUrls = this.Settings.AuthorityInfomationAccessUrls;
            // Null or empty URL lists leave the request's AIA untouched.
            if (null == aiaUrls || 0 == aiaUrls.Count)
                return;

            var urlUtil = new UrlPatternSubstitute(sp, false);
            var aiaExtension = urlUtil.ToAiaExtension(aiaUrls, null);
            this.UpdateAndEnableExtension(sp, aiaExtension);
        }

        /// <summary>
        /// Обработка настроек из секции RawExtensions
        /// </summary>
        /// <param name="sp">
        /// Обрабатываемый запрос на сертификат.
        /// </param>
        private void UpdateRawExtensions(IServerPolicy sp)
        {
            // Raw extensions are applied in collection order; a later one with the same OID
            // replaces an earlier one.
            X509ExtensionCollection extensions = Settings.GetRawExtensions();

            if (null == extensions)
                return;

            X509Extension extension;
            X509ExtensionEnumerator x509ExtensionEnumerator = extensions.GetEnumerator();

            while (x509ExtensionEnumerator.MoveNext())
            {
                extension = x509ExtensionEnumerator.Current;
                this.UpdateAndEnableExtension(sp, extension);
            }
        }
    }
}
