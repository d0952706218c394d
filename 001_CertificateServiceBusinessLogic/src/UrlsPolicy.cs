/*
 * Builds CRL Distribution Point and Authority Information Access extensions from configured rules.
 * Each enabled rule is tested against the request's EKU OIDs, its extension list or the
 * requester's subject name, with one subject per condition. A rule matches only when all of its
 * conditions pass, and each matching rule adds its CRL and CA certificate URL patterns. The
 * collected patterns are turned into extensions by UrlPatternSubstitute, the CDP first and then
 * the AIA. Each extension is written as non-critical and enabled, and each addition is logged with
 * its URLs. The request is always issued.
 */
using System;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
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
    /// Добавляет расширения точек распространения CDP и AIA
    /// </summary>
    public class UrlsPolicy : DefaultPolicyAndManageModule
    {
        private const string PN = "Модуль политики Примерсофт для формирования адресов URL в сертификатах";
        private const string PD = "Формирует расширения CRL Distribution Point и Authority Information Access";

        /// <summary>
        /// Конструктор
        /// </summary>
        public UrlsPolicy()
            : base(PN, PD, Utility.ProductVersion)
        {
        }

        /// <summary>
        /// Loaded by Initialize and read on every request for the rule names and their settings.
        /// </summary>
        private Properties.DefaultPoliciesSettings settings;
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
            // Without rules, neither extension is touched.
            if (this.settings.ExtRules == null || this.settings.ExtRules.Length == 0)
            {
                return VerifyRequestDisposition.Issue;
            }

            // Patterns are gathered across every matching rule and are not tied to any single
            // rule.
            UrlPatternCollection crlPublicationURLs      = new UrlPatternCollection();
            UrlPatternCollection certPublicationURLs = new UrlPatternCollection();
            
            // Computed once per request and shared by every EKU condition of every rule.
            X509EnhancedKeyUsageExtension eku     = GetEkuExtension(sp);
            // Null when there is no EKU extension, and passed as null to AnalyseEku.
            OidCollection                 ekus    = (eku != null) ? eku.EnhancedKeyUsages : null;
            // The request's extension list, which Ext conditions test against.
            StringCollection              reqExts = sp.Extensions;

            foreach (string ruleName in this.settings.ExtRules)
            {
                var extRuleSettings = this.settings.GetExtRuleSettings(ruleName);

                // Any non-zero Enabled value turns the rule on; disabled rules contribute nothing.
                if (extRuleSettings.Enabled != 0)
                {
                    // Starts true, so a rule with no conditions matches and contributes its URLs.
                    bool isMatch = true;
                    foreach (string conditionName in extRuleSettings.Conditions)
                    {
                        var conditionSettings = extRuleSettings.GetExtRuleConditionSettings(conditionName);

                        // Subjects are tried in the order EKU, Ext, RDN, and only the first one
                        // the condition names is analysed. A condition naming none of them leaves
                        // isMatch true and so passes.
                        if (conditionSettings.HaveToAnalyse(ExtRuleSubject.Eku))
                        {
                            isMatch = conditionSettings.AnalyseEku(ekus);
                        }
                        else if (conditionSettings.HaveToAnalyse(ExtRuleSubject.Ext))
                        {
                            isMatch = conditionSettings.AnalyseExtensions(reqExts);
                        }
                        else if (conditionSettings.HaveToAnalyse(ExtRuleSubject.RDN))
                        {
                            // The subject name is fetched again for each RDN condition.
                            isMatch = conditionSettings.AnalyseRequester(ExtensionGetReqSubjectName.GetReqSubjectName(sp));
                        }

                        // no need to analyse more conditions
                        if (!isMatch)
                        {
                            // The first failing condition decides the rule, and the rest are not
                            // analysed.
                            break;
                        }
                    }
                    if (isMatch)
                    {
                        // Every matching rule adds to both lists, so URLs from several rules end
                        // up together in one extension.
                        crlPublicationURLs.AddRange(extRuleSettings.CRLPublicationUrls);
                        certPublicationURLs.AddRange(extRuleSettings.CACertPublicationUrls);
                    }
                }
            }

            // Called even when no rule matched; the null checks inside decide whether anything is
            // written.
            UpdateCdpExtension(sp, crlPublicationURLs);
            UpdateAiaExtension(sp, certPublicationURLs);
            return VerifyRequestDisposition.Issue;
        }

        /// <summary>
        /// Wraps the raw EKU extension, keeping its critical flag; returns null when it is absent.
        /// </summary>
        private static X509EnhancedKeyUsageExtension GetEkuExtension(IServerPolicy serverPolicy)
        {
            X509Extension ext = serverPolicy.GetCertificateExtension("2.5.29.37");
            if (ext == null)
            {
                return null;
            }

            return new X509EnhancedKeyUsageExtension(ext, ext.Critical);
        }

        private void UpdateAiaExtension(IServerPolicy serverPolicy, UrlPatternCollection certPublicationURLs)
        {
            // применяем кодовый способ вставки URL-ов
            UrlPatternSubstitute sub = new UrlPatternSubstitute(serverPolicy, false);
            // A null result leaves the request's AIA extension as it was and logs nothing.
            X509AuthorityInfoAccessExtension aia = sub.ToAiaExtension(certPublicationURLs);

            // трансляция вставленного значения в серверную политику в виде расширения АИА 
            if (aia != null)
            {
                serverPolicy.SetCertificateExtension(aia);
                // The state is set after the value, explicitly non-critical and enabled.
                serverPolicy.SetCertificateExtensionState(aia.Oid.Value, false /* critical */, true /* enabled */);
                // пишем событие
                PulseAddedAiaExtensionEvent(serverPolicy, aia);
            }

            // не вставляем
        }

        private void UpdateCdpExtension(IServerPolicy serverPolicy, UrlPatternCollection crlPublicationURLs)
        {
            // применяем кодовый способ вставки URL-ов
            UrlPatternSubstitute sub = new UrlPatternSubstitute(serverPolicy, true);
            // A null result leaves the request's CDP extension as it was and logs nothing.
            X509CrlDistributionPointsExtension cdp = sub.ToCdpExtension(crlPublicationURLs);

            // трансляция вставленного URL-а в серверную политику в виде расширения CDP 
            if (cdp != null)
            {
                serverPolicy.SetCertificateExtension(cdp);
                // The state is set after the value, explicitly non-critical and enabled.
                serverPolicy.SetCertificateExtensionState(cdp.Oid.Value, false /* critical */, true /* enabled */);
                // пишем событие
                PulseAddedCdpExtensionEvent(serverPolicy, cdp);
            }
        }

        // пишем событие
        private void PulseAddedCdpExtensionEvent(IServerPolicy serverPolicy, X509CrlDistributionPointsExtension cdp)
        {
            string messageTemplate = "Добавлено расширение \"{0}\" в запрос {1}.: DistributionPointList = {2}";
            object reqid = serverPolicy.GetRequestProperty("RequestID");
            string extensionOid = cdp.Oid.Value;
            string distributionPointList;
            {
                DistributionPointCollection points = cdp.DistributionPoints;
                StringCollection nameList = new StringCollection();
                foreach (DistributionPoint point in points)
                {
                    // Only the full names of each distribution point are listed.
                    GeneralNameCollection names = point.DistributionPointName.FullName;
                    foreach (GeneralName name in names)
                    {
                        nameList.Add(name.ToString());
                    }
                }
                string[] items = nameList.Cast<string>().ToArray();
                // Every name of every distribution point appears on its own line in the message.
                distributionPointList = string.Join("\n", items);

            }
            string formattedMessage = String.Format(
                CultureInfo.CurrentCulture,
                messageTemplate, extensionOid, reqid, distributionPointList);

            Logger.Instance.PulsePolicyLogMessage(this.Description, formattedMessage);
        }

        // пишем событие
        private void PulseAddedAiaExtensionEvent(IServerPolicy serverPolicy, X509AuthorityInfoAccessExtension aia)
        {
            string messageTemplate = "Добавлено расширение \"{0}\" в запрос {1}.: AccessDescriptions = {2}";
            object reqid = serverPolicy.GetRequestProperty("RequestID");
            string extensionOid = aia.Oid.Value;
            string accessDescriptionList;
            {
                Collection<AccessDescription> descriptions = aia.AccessDescriptions;
                StringCollection nameList = new StringCollection();
                foreach (AccessDescription description in descriptions)
                {
                    // Each access description contributes exactly one location string.
                    GeneralName name = description.AccessLocation;
                    nameList.Add(name.ToString());
                }
                string[] items = nameList.Cast<string>().ToArray();
                // Locations are listed one per line in the same order as the extension.
                accessDescriptionList = string.Join("\n", items);
            }
            string formattedMessage = String.Format(
                CultureInfo.CurrentCulture,
                messageTemplate, extensionOid, reqid, accessDescriptionList);

            // Logged under the module description, the same as the other policy events.
            Logger.Instance.PulsePolicyLogMessage(this.Description, formattedMessage);
            
        }
    }
}
