using System.Diagnostics.CodeAnalysis;
using CryptoPro.Configuration;
using CryptoPro.Native;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertificateService.BusinessEntities;
using CryptoPro.Native.CertificateServices;
using CertificateService.BusinessLogic.Properties;
using CryptoPro.Native.Extension;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Модуль политики для управление настройкой критичности расширений EKU для TSA
    /// </summary>
    public class TimestampSigningPolicy : DefaultPolicyAndManageModule
    {
        private const string PN = "Модуль политики ValdeTra для сертификатов службы TSP"; // "Timestamp Module"
        private const string PD = "Определяет устанавливать ли расширение Extended Key Usage критическим для сертификатов службы штампов времени"; // "It defines an extensions should sets as critical or not for TSA certificates"

        /// <summary>
        /// Инициализация экземпляра TimestampSigningPolicy
        /// </summary>
        public TimestampSigningPolicy()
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
            // Read once at initialisation; any non-zero CriticalEKUTSA turns the policy on.
            PolicyEnabled = settings.CriticalEKUTSA != 0;
        }

        /// <summary>
        /// Обрабатывает запрос на выдачу, обновление или уведомление
        /// </summary>
        /// <param name="sp">объект для взаимодействия с политикой сервера</param>
        /// <param name="newRequest">флаг нового запроса</param>
        /// <returns>значение успешно/неуспешно</returns>
        public override VerifyRequestDisposition VerifyRequest(IServerPolicy sp, bool newRequest)
        {
            if(!PolicyEnabled)
                return VerifyRequestDisposition.VR_INSTANT_OK;

            X509Extension extension = sp.GetCertificateExtension("2.5.29.37");
            if (extension == null || extension.Critical)
                return VerifyRequestDisposition.VR_INSTANT_OK;

            // Fetches the same extension a second time and parses it to get the usage list; an
            // empty list leaves the request unchanged.
            X509EnhancedKeyUsageExtension ekuExtension = GetEkuExtension(sp);
            OidCollection ekus = ekuExtension != null ? ekuExtension.EnhancedKeyUsages : null;

            if (ekus == null || ekus.Count == 0)
                return VerifyRequestDisposition.VR_INSTANT_OK;

            foreach (var eku in ekus)
            {
                // 1.3.6.1.5.5.7.3.8 is the time stamping key usage; only a certificate listing it
                // gets a critical extension.
                if (eku.Value == "1.3.6.1.5.5.7.3.8")
                {
                    extension.Critical = true;
                    // The changed copy must be written back to the request, or the critical flag
                    // does not reach the issued certificate.
                    sp.SetCertificateExtension(extension);

                    string logMessage = string.Format(CultureInfo.CurrentCulture,
                                       "Расширение \"{0}\" запроса {1} установленно как критическое.",
                                       extension.Oid.Value, sp.GetRequestProperty("RequestID"));
                    Logger.Instance.PulsePolicyLogMessage(Description, logMessage);
                    // A single match is enough, so there is one write and one log entry per
                    // request.
                    break;
                }
            }
            // The request is never refused; whatever the outcome, it is approved at once.
            return VerifyRequestDisposition.VR_INSTANT_OK;
        }

        private static X509EnhancedKeyUsageExtension GetEkuExtension(IServerPolicy serverPolicy)
        {
            X509Extension eku = serverPolicy.GetCertificateExtension("2.5.29.37");
            if (eku == null)
                return null;

            // The critical flag is passed through unchanged; parsing does not alter the extension.
            return new X509EnhancedKeyUsageExtension(eku, eku.Critical);
        }
    }
}
