using System.Security.Cryptography.X509Certificates;
using CryptoPro.Configuration;
using CryptoPro.Native;
using CryptoPro.CertEncode;
using CertificateService.BusinessLogic.Properties;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Модуль политики для обработки расширения Authority Key Identifier.<br />
    /// Из расширения удаляется информация об издателе и его серийном номере,
    /// остается только KeyIdentifier.
    /// </summary>
    public class AkiDisableIssuerAndSNPolicy : DefaultPolicyAndManageModule
    {
        /// <summary>
        /// Имя policy-модуля.
        /// </summary>
        private const string PN = "Модуль политики Примерсофт для обработки расширения Authority Key Identifier";

        /// <summary>
        /// Описание policy-модуля.
        /// </summary>
        private const string PD = "Определяет исключать ли из AKI информацию о поставщике и его серийном номере, " +
                                  "оставляя только KeyIdentifier";

        /// <summary>
        /// Конструктор по умолчанию.
        /// </summary>
        public AkiDisableIssuerAndSNPolicy()
            : base(PN, PD, Utility.ProductVersion)
        {
        }

        /// <summary>
        /// Включен ли модуль.<br />
        /// Значение модуля описано в реестре в 
        /// DefaultPoliciesSettings.DisableAKIDIssuerAndSN
        /// </summary>
        private bool PolicyEnabled { get; set; }

        /// <summary>
        /// Метод вызывается на сервере при инициализации модуля.
        /// Параметр navigator дает доступ к настройкам модуля в реестре.
        /// </summary>
        /// <param name="navigator">Доступ к настройкам модуля в реестре.</param>
        /// <param name="pkiPolicy">Единый объект для настроек приложения.</param>
        public override void Initialize(IConfigEntryNavigator navigator, Pki pkiPolicy)
        {
            // Settings are read once here; a change in the registry takes effect only after the
            // module is initialized again.
            var setting = DefaultPoliciesSettings.GetSettings(navigator);
            // Any nonzero registry value turns the module on; zero leaves every request untouched.
            PolicyEnabled = setting.DisableAKIDIssuerAndSN != 0;
        }

        /// <summary>
        /// Метод вызывается на сервере при проверке запроса.
        /// </summary>
        /// <param name="sp">Интерфейс доступа к данным, необходимым для политики.</param>
        /// <param name="newRequest">Признак того, что запрос новый.</param>
        /// <returns>Код результата проверки запроса.</returns>
        public override VerifyRequestDisposition VerifyRequest(IServerPolicy sp, bool newRequest)
        {
            if (!PolicyEnabled)
                return VerifyRequestDisposition.VR_INSTANT_OK;

            X509Extension authentityKeyIdentifier = sp.GetCertificateExtension(
                "2.5.29.35");
            if (authentityKeyIdentifier == null)
                return VerifyRequestDisposition.VR_INSTANT_OK;

            var extension = new X509AuthorityKeyIdentifierExtension(authentityKeyIdentifier,
                authentityKeyIdentifier.Critical);
            // When neither issuer names nor serial number are present the extension is already in
            // the wanted form, so it is left as is and nothing is logged.
            if ((extension.AuthorityCertIssuer == null || extension.AuthorityCertIssuer.Count == 0) &&
                    string.IsNullOrEmpty(extension.AuthorityCertSerialNumber))
                    return VerifyRequestDisposition.VR_INSTANT_OK;

            // Only the key identifier is kept; issuer and serial number are passed as null so they
            // are dropped from the encoding.
            var newExtension = new X509AuthorityKeyIdentifierExtension(extension.KeyIdentifier, null, null);

            sp.SetCertificateExtension(newExtension);
            // The state call keeps the original criticality and forces the extension enabled,
            // marking the policy module as its origin.
            sp.SetCertificateExtensionState(
                newExtension.Oid.Value,
                authentityKeyIdentifier.Critical,
                true);

            // The log line names the request by its RequestID so the change can be traced.
            object requestId = sp.GetRequestProperty("RequestID");
            const string key = "2.5.29.35";
            const string format = "Удалена информация об издателе или его серийном номере в расширении \"{0}\" запроса {1}";
            string message = string.Format(System.Globalization.CultureInfo.CurrentCulture, format, key, requestId);
            Logger.Instance.PulsePolicyLogMessage(Description, message);

            return VerifyRequestDisposition.VR_INSTANT_OK;
        }
    }
}
