/*
 * Adds a fixed, non-critical extension to certificates whose request carries one particular
 * Enhanced Key Usage OID, but only when the AddNoCheck setting is non-zero. Initialize turns that
 * setting into a flag. VerifyRequest reads the certificate's EKU extension through GetEkuExtension
 * and scans its OIDs. On the first match, it writes the extension through the shared helper and
 * logs it. Every path returns Issue, so this policy never rejects a request.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Добавляет расширение OCSP NoCheck
    /// </summary>
    public class OcspResponderPolicy : DefaultPolicyAndManageModule
    {
        private const string PN = "Модуль политики Примерсофт для сертификатов службы OCSP";
        private const string PD = "Задает дополнительное расширение OCSP NoCheck для сертификатов службы OCSP, используя значение расширения Enhanced Key Usage запроса на сертификат";

        /// <summary>
        /// Конструктор
        /// </summary>
        public OcspResponderPolicy()
            : base(PN, PD, Utility.ProductVersion)
        {
        }

        /// <summary>
        /// Флаг, сообщающий, что политика активна
        /// </summary>
        private bool PolicyEnabled { get; set; }

        /// <summary>
        /// Метод, вызываемый при начальной инициализации модуля
        /// </summary>
        /// <param name="navigator">Объект доступа к конфигурации модуля политики</param>
        /// <param name="pkiPolicy">Информация о модуле политики</param>
        public override void Initialize(IConfigEntryNavigator navigator, Pki pkiPolicy)
        {
            // Configuration is read only here; a change requires a new Initialize call.
            var settings = Properties.DefaultPoliciesSettings.GetSettings(navigator);

            // Any non-zero value enables the policy, and zero disables it.
            this.PolicyEnabled = (settings.AddNoCheck != 0);
        }

        /// <summary>
        /// Проверка запроса
        /// </summary>
        /// <param name="sp">Объект интерфейса доступа к запросу</param>
        /// <param name="newRequest">Флаг, указывающий, представлен ли запрос впервые</param>
        /// <returns>Код возврата VerifyRequest</returns>
        public override VerifyRequestDisposition VerifyRequest(IServerPolicy sp, bool newRequest)
        {
            // A disabled policy leaves the request untouched.
            if (this.PolicyEnabled == false)
            {
                return VerifyRequestDisposition.Issue;
            }

            // Null when the request has no EKU extension.
            X509EnhancedKeyUsageExtension eku = GetEkuExtension(sp);
            OidCollection collection = (eku != null) ? eku.EnhancedKeyUsages : null;

            // Without EKUs there is nothing to match, so the request is issued unchanged.
            if (collection == null || collection.Count == 0)
            {
                return VerifyRequestDisposition.Issue;
            }

            foreach (Oid oid in collection)
            {
                // Exact string comparison against the one EKU OID this policy reacts to.
                if (oid.Value == "1.3.6.1.5.5.7.3.9")
                {
                    // подходим под условия
                    const byte CertNotRevokedExtensionTagNoCheck = 0x05;
                    // A fixed two-byte value, built fresh for each request.
                    byte[] value = new byte[] { CertNotRevokedExtensionTagNoCheck, 0 };

                    // добавляем расширение серверу
                    X509Extension nocheckExtension = new X509Extension("1.3.6.1.5.5.7.48.1.5", value, false);
                    // Written through the same helper the other policies use for added extensions.
                    ExtensionSetEnabledCertificateExtension.SetEnabledCertificateExtension(sp, nocheckExtension);
                    string messageTemplate = "Добавлено расширение \"{0}\" в запрос {1}.";
                    object reqid = sp.GetRequestProperty("RequestID");
                    string extensionOid = nocheckExtension.Oid.Value;
                    string formattedMessage = String.Format(
                        CultureInfo.CurrentCulture, messageTemplate, extensionOid, reqid);

                    Logger.Instance.PulsePolicyLogMessage(this.Description, formattedMessage);
                    // Stops after the first match, so a repeated OID still adds and logs the
                    // extension only once.
                    break;
                }
            }

            // Reached both after adding the extension and when no OID matched.
            return VerifyRequestDisposition.Issue;
        }

        /// <summary>
        /// Wraps the raw EKU extension of the certificate being built, keeping its critical flag;
        /// returns null when it is absent.
        /// </summary>
        private static X509EnhancedKeyUsageExtension GetEkuExtension(IServerPolicy serverPolicy)
        {
            // получаем запрошенные расширения

            X509Extension ext = serverPolicy.GetCertificateExtension("2.5.29.37");
            if (ext == null)
            {
                return null;
            }

            return new X509EnhancedKeyUsageExtension(ext, ext.Critical);
        }
    }
}
