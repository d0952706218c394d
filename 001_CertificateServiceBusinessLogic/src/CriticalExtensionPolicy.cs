using System.Diagnostics.CodeAnalysis;
using CryptoPro.Configuration;
using CryptoPro.Native;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.Native.CertificateServices;
using CertificateService.BusinessLogic.Properties;
namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Модуль политики для управление настройкой критичности расширений
    /// </summary>
    public class CriticalExtensionPolicy: DefaultPolicyAndManageModule
    {
        private const string PN = "Модуль политики ValdeTra для обработки критичности расширений"; // "Critical Extension Module"
        private const string PD = "Определяет устанавливать ли расширения критическими по информации из запроса"; // "It defines an extensions should sets as critical mandatory from request"

        /// <summary>
        /// Инициализация экземпляра CriticalExtensionPolicy
        /// </summary>
        public CriticalExtensionPolicy()
            : base(PN, PD, Utility.ProductVersion)
        {
        }

        /// <summary>
        /// Устанвлен ли флаг обработки политики
        /// </summary>
        private bool PolicyEnabled { get; set; }

        /// <summary>
        /// Инициализирует модуль политики
        /// </summary>
        /// <param name="navigator">интерфейс навигации по конфигурационной информации</param>
        /// <param name="pkiPolicy">объект Pki политики соответствующей модулю</param>
        public override void Initialize(IConfigEntryNavigator navigator, Pki pkiPolicy)
        {
            var settings = DefaultPoliciesSettings.GetSettings(navigator);
            // Read once at initialisation; any non-zero UseReqExt turns the policy on.
            PolicyEnabled = settings.UseReqExt != 0;
        }

        /// <summary>
        /// Обрабатывает запрос на выдачу, обновление или уведомление
        /// </summary>
        /// <param name="sp">объект для взаимодействия с политикой сервера</param>
        /// <param name="newRequest">флаг нового запроса</param>
        /// <returns>значение успешно/неуспешно</returns>
        public override VerifyRequestDisposition VerifyRequest(IServerPolicy sp, bool newRequest)
        {
            if (!PolicyEnabled)
                return VerifyRequestDisposition.VR_INSTANT_OK;

            var extensions = sp.Extensions;
            foreach (string oid in extensions)
            {
                // The result is used without a null check, so every listed oid must resolve to an
                // extension.
                var extension = sp.GetCertificateExtension(oid);
                // Only extensions already marked critical are written back, with their flag
                // unchanged, so that criticality taken from the request is set on the certificate.
                if (extension.Critical)
                {
                    sp.SetEnabledCertificateExtension(extension);

                    string logMessage = string.Format(CultureInfo.CurrentCulture,
                        "Расширение \"{0}\" запроса {1} установленно как критическое.",
                        oid, sp.GetRequestProperty("RequestID"));
                    Logger.Instance.PulsePolicyLogMessage(Description, logMessage);
                }
            }
                        
            // The request is always approved at once, whether or not any extension was written
            // back.
            return VerifyRequestDisposition.VR_INSTANT_OK;
        }
    }
}
