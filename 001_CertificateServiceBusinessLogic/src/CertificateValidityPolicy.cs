/*
 * Fixes the validity window of a certificate being issued. It reads the requested NotBefore,
 * NotAfter and a clock-skew minute count from the server policy, drops the seconds from both
 * bounds, and pushes NotAfter out by the skew. The result is written back only when ValidAge
 * reports a change. If the request carries a Private Key Usage Period extension with a NotAfter,
 * that extension is rebuilt so it starts at the certificate's NotBefore and ends no later than the
 * certificate's NotAfter. A bad window is rejected by throwing InvalidOperationException;
 * otherwise the request is issued.
 */
using System;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.CertEncode;
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Форматирует сроки действия ключей и сертификатов
    /// </summary>
    public class CertificateValidityPolicy : DefaultPolicyAndManageModule
    {
        /// <summary>
        /// Passed to the base constructor together with the description below.
        /// </summary>
        private const string PN = "Модуль политики Примерсофт для формирования сроков действия ключей";
        private const string PD = "Формирует сроки действия сертификатов и сроки действия закрытых ключей в расширении Private Key Usage Period, используя значение расширения Enhanced Key Usage запроса на сертификат";

        /// <summary>
        /// Filled from the module configuration by Initialize.
        /// </summary>
        private Properties.DefaultPoliciesSettings settings;

        /// <summary>
        /// Конструктор
        /// </summary>
        public CertificateValidityPolicy()
            : base(PN, PD, Utility.ProductVersion)
        {
        }

        /// <summary>
        /// Метод, вызываемый при начальной инициализации модуля
        /// </summary>
        /// <param name="navigator">Объект доступа к конфигурации модуля политики</param>
        /// <param name="pkiPolicy">Информация о модуле политики</param>
        public override void Initialize(IConfigEntryNavigator navigator, Pki pkiPolicy)
        {
            this.settings = Properties.DefaultPoliciesSettings.GetSettings(navigator);
        }

        /// <summary>
        /// Проверка запроса
        /// </summary>
        /// <param name="sp">Объект интерфейса доступа к запросу</param>
        /// <param name="newRequest">Флаг, указывающий, представлен ли запрос впервые</param>
        /// <returns>Код возврата VerifyRequest</returns>
        public override VerifyRequestDisposition VerifyRequest(IServerPolicy sp, bool newRequest)
        {
            // These are unboxing casts, so a missing (null) property or a value of another type
            // throws here before any adjustment is made.
            DateTimeOffset requestedNotBefore = (DateTimeOffset)sp.GetCertificateProperty("NotBefore");
            DateTimeOffset requestedNotAfter = (DateTimeOffset)sp.GetCertificateProperty("NotAfter");
            // Minutes added to both the certificate NotAfter and the private key NotAfter below.
            int clockSkewMinutes = (int)sp.GetCertificateProperty("ClockSkewMinutes");

            // normalize times so they don't end up with fractional seconds
            var validAge = new ValidAge(
                requestedNotBefore.UtcDateTime,
                requestedNotAfter.UtcDateTime);

            // remove seconds
            DateTime value = validAge.NotBefore.UtcDateTime;
            // Both inputs were converted to UTC, so rebuilding with a zero offset keeps the same
            // instant minus its seconds and milliseconds; for example, 09:15:37.250 becomes
            // 09:15:00.
            validAge.NotBefore = new DateTimeOffset(
                value.Year, value.Month, value.Day, value.Hour, value.Minute,
                0/*ignore seconds*/, TimeSpan.Zero);

            // extend NotAfter
            validAge.NotAfter = validAge.NotAfter.AddMinutes(clockSkewMinutes);

            // remove seconds
            value = validAge.NotAfter.UtcDateTime;
            // The skew is added before truncating; for example, a NotAfter of 12:30:45 with 10
            // minutes of skew becomes 12:40:45 and then 12:40:00.
            validAge.NotAfter = new DateTimeOffset(
                value.Year, value.Month, value.Day, value.Hour, value.Minute,
                0/*ignore seconds*/, TimeSpan.Zero);
            
            // Checked only after both bounds are adjusted, so it judges the window that would
            // actually be issued.
            if (!validAge.IsValid)
            {
                // reject
                string PolicyErrorTemplate = "Запрос отклонен политикой {0}, причиной отклонения запроса стало некорректное время действия устанавливаемое для сертификата.";
                // InvariantCulture is used for the rejection text, while the change log below uses
                // CurrentCulture.
                string PolicyErrorMsg = String.Format(
                    CultureInfo.InvariantCulture,
                    PolicyErrorTemplate,
                    this.Name);
                
                // Rejection is signalled by this exception, not by returning a Fail disposition.
                throw new InvalidOperationException(PolicyErrorMsg);
            }

            // Read once here and used only in the change log message.
            object reqid = sp.GetRequestProperty("RequestID");

            // Unchanged requests keep their original properties and produce no log entry.
            if (validAge.HasChanges)
            {
                // move modified properties back to server policy
                requestedNotBefore = validAge.NotBefore;
                requestedNotAfter = validAge.NotAfter;
                // Writes the truncated and extended bounds back so that the issued certificate
                // uses them.
                sp.SetCertificateProperty("NotBefore", requestedNotBefore);
                sp.SetCertificateProperty("NotAfter", requestedNotAfter);


                string messageTemplate = "Изменены сроки действия в запросе на сертификат {0} на NotBefore: {1}, NotAfter: {2}";
                string formattedMessage = String.Format(
                    CultureInfo.CurrentCulture, messageTemplate, reqid, requestedNotBefore, requestedNotAfter);

                // The module description is used as the log source.
                Logger.Instance.PulsePolicyLogMessage(this.Description, formattedMessage);
            }
            
            StatedX509Extension pupExtensionView = sp.GetCertificateExtension("2.5.29.16");

            if (pupExtensionView != null)
            {
                // The key's period always starts at the certificate's adjusted NotBefore, whatever
                // the request asked for.
                DateTimeOffset pupNotBefore = validAge.NotBefore;

                X509PrivateKeyUsagePeriodExtension pupExtension = new X509PrivateKeyUsagePeriodExtension(
                    pupExtensionView, pupExtensionView.Critical);

                // An extension with no NotAfter is left exactly as requested.
                if (pupExtension.NotAfter.HasValue)
                {
                    // normalize times so they don't end up with fractional seconds
                    value = pupExtension.NotAfter.Value.UtcDateTime;
                    var newValue = new DateTimeOffset(
                        value.Year, value.Month, value.Day, value.Hour, value.Minute,
                        0/*ignore seconds*/, TimeSpan.Zero);
                    // Here truncation comes before the skew; because the skew is whole minutes,
                    // the result matches the certificate path. For example, 18:20:50 becomes
                    // 18:20:00 and then 18:30:00.
                    newValue = newValue.AddMinutes(clockSkewMinutes);
                    // if > NotAfter of the certificate, then set it to NotAfter of the certificate
                    if (newValue > validAge.NotAfter)
                    {
                        // Caps the key period at the certificate's end; for example, 18:30 against
                        // a certificate NotAfter of 18:25 becomes 18:25.
                        newValue = validAge.NotAfter;
                    }

                    // if newValue (new PUP NotAfter) < PUP NotBefore (== new Cert NotBefore), then reject
                    if (newValue < pupNotBefore)
                    {
                        // reject
                        string PolicyErrorWrongValidityPeriodTemplate =
                            "Запрос отклонен политикой {0}, причиной отклонения запроса стало некорректное время действия устанавливаемое для закрытого ключа.";
                        string PolicyErrorWrongValidityPeriodMsg = String.Format(
                            CultureInfo.InvariantCulture,
                            PolicyErrorWrongValidityPeriodTemplate, 
                            this.Name);

                        // Reached when even the capped end falls before the certificate's
                        // NotBefore.
                        throw new InvalidOperationException(PolicyErrorWrongValidityPeriodMsg);
                    }

                    // The rebuilt extension is always non-critical, whatever the criticality of
                    // the requested one.
                    pupExtension = new X509PrivateKeyUsagePeriodExtension(
                        notBefore: pupNotBefore, 
                        notAfter:  newValue,
                        critical:  false);

                    // Replaces the requested extension with the normalized one.
                    sp.SetCertificateExtension(pupExtension);
                }
            }

            // Every path that does not throw issues the request.
            return VerifyRequestDisposition.Issue;
        }
    }
}
