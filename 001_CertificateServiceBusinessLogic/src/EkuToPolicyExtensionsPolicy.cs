using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.CertEncode;
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Атрибуты Enhanced Key Usage разделяет на Enhanced Key Usage и Certificate Policies
    /// </summary>
    public class EkuToPolicyExtensionsPolicy : DefaultPolicyAndManageModule
    {
        private const string PN = "Модуль политики Примерсофт для формирования расширений Certificate Policies и Application Certificate Policies.";
        private const string PD = "Обрабатывает расширение Enhanced Key Usage, пришедшее в запросе на сертификат и формирует расширения Certificate Policies и Application Certificate Policies в зависимости от переданных OID-ов в Enhanced Key Usage.";

        private CertificateService.BusinessLogic.Properties.DefaultPoliciesSettings settings;

        /// <summary>
        /// Конструктор
        /// </summary>
        public EkuToPolicyExtensionsPolicy()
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
            // Reads the EKU extension as currently held by the server, so earlier modules' changes
            // are seen here.
            StatedX509Extension requestedEnhancedKeyUsage = sp.GetCertificateExtension("2.5.29.37");

            // if requested EKU does not exist, that's ok, we accept this and exit
            if (requestedEnhancedKeyUsage == null)
            {
                // Without EKU no policy extensions are produced.
                return VerifyRequestDisposition.Issue;
            }

            X509EnhancedKeyUsageExtension2 eku2 = new X509EnhancedKeyUsageExtension2(requestedEnhancedKeyUsage, requestedEnhancedKeyUsage.Critical);
            OidCollection requestedEkus = eku2.EnhancedKeyUsages;

            OidCollection ekuOids = new OidCollection();
            OidCollection policyOids = new OidCollection();
            OidCollection appPolicyOids = new OidCollection();

            // split EKUs into paired lists according to their registered behavior in the policy settings
            foreach (Oid oid in requestedEkus)
            {
                // Per-OID settings decide which of the three target extensions receive it; an OID
                // can go to several or none.
                var policySettings = this.settings.GetEKUPolicySettings(oid.Value);

                if (policySettings == null)
                {
                    // no policy settings; by default, EKU must be added to eku extension
                    ekuOids.Add(oid);
                }
                else
                {
                    // check whether we should add it to the three sets
                    if (policySettings.AddToEku != 0)
                        ekuOids.Add(oid);

                    // Any nonzero value counts as enabled for each of the three flags.
                    if (policySettings.AddToCertPolicy != 0)
                        policyOids.Add(oid);

                    if (policySettings.AddToAppPolicy != 0)
                        appPolicyOids.Add(oid);
                }
            }

            // regenerate requested EKUs using the new lists
            eku2.EnhancedKeyUsages = ekuOids;

            // write back the new EKU extension
            sp.SetCertificateExtension(new X509Extension(eku2.ExportValue(), eku2.Critical));

            {
                // disable the new EKU extension if the new set of OIDs is empty
                bool enableNewEkuExtension = (ekuOids.Count > 0) ? requestedEnhancedKeyUsage.Enabled : false;
                // An empty EKU set is disabled rather than removed; otherwise the earlier enabled
                // state is kept.
                sp.SetCertificateExtensionState(requestedEnhancedKeyUsage.Oid.Value, requestedEnhancedKeyUsage.Critical, enableNewEkuExtension);
            }

            // create the new certificate policies extension
            if (policyOids.Count > 0)
            {
                ExtensionSetEnabledCertificateExtension.SetEnabledCertificateExtension(sp, new X509CertificatePoliciesExtension(policyOids, false));

                {
                    string messageTemplate = "В расширение \"{0}\" запроса {1} изменен набор значений на : {2}";
                    object reqid = sp.GetRequestProperty("RequestID");
                    string extensionOid = "2.5.29.32";
                    IEnumerable<string> oidList = from x in policyOids.Cast<Oid>()
                                                  select x.Value;
                    string oidListJoin = string.Join("\n", oidList.ToArray());
                    string formattedMessage = String.Format(
                        CultureInfo.CurrentCulture, messageTemplate, extensionOid, reqid, oidListJoin);

                    Logger.Instance.PulsePolicyLogMessage(this.Description, formattedMessage);
                }

            }

            // create the new application certificate policies extension
            if (appPolicyOids.Count > 0)
            {
                // Same encoding as Certificate Policies, but under the application policies OID.
                Oid appCertPoliciesType = new Oid("1.3.6.1.4.1.311.21.10" /* App Cert Policies Ext*/);
                // Non-critical, and enabled through the shared helper like the certificate
                // policies.
                ExtensionSetEnabledCertificateExtension.SetEnabledCertificateExtension(sp, new X509CertificatePoliciesExtension(appCertPoliciesType, appPolicyOids, false));

                {
                    string messageTemplate = "В расширение \"{0}\" запроса {1} изменен набор значений на : {2}";
                    object reqid = sp.GetRequestProperty("RequestID");
                    string extensionOid = "1.3.6.1.4.1.311.21.10";
                    IEnumerable<string> oidList = from x in appPolicyOids.Cast<Oid>()
                                                  select x.Value;
                    string oidListJoin = string.Join("\n", oidList.ToArray());
                    string formattedMessage = String.Format(
                        CultureInfo.CurrentCulture, messageTemplate, extensionOid, reqid, oidListJoin);

                    Logger.Instance.PulsePolicyLogMessage(this.Description, formattedMessage);
                }
            }

            return VerifyRequestDisposition.Issue;
        }
    }
}
