/*
 * Filters the Enhanced Key Usage OIDs of a certificate request against a configured allow-list of
 * OID strings. Initialize copies that list from the settings, using an empty collection when none
 * is configured. VerifyRequest keeps only the requested OIDs that appear in the list. A request
 * with no EKUs passes only if the list holds the literal "ALL", and a request whose EKUs are all
 * disallowed fails. When some but not all OIDs survive, the certificate's EKU extension is
 * replaced with the reduced set and the change is logged.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Разрешает или запрещает добавление в сертификат значений Enhanced Key Usage запроса
    /// </summary>
    public class EkuAllowingPolicy : DefaultPolicyAndManageModule
    {
        private const string PN = "Модуль политики Примерсофт для формирования расширения Enhanced Key Usage";
        private const string PD = "Обрабатывает расширение Enhanced Key Usage, пришедшее в запросе на сертификат, и переносит в расширение Enhanced Key Usage сертификата только разрешенные OID-ы.";

        /// <summary>
        /// Конструктор
        /// </summary>
        public EkuAllowingPolicy()
            : base(PN, PD, Utility.ProductVersion)
        {
        }

        // список разрещенных OID
        private StringCollection AllowedEKUs { get; set; }

        /// <summary>
        /// Метод, вызываемый при начальной инициализации модуля
        /// </summary>
        /// <param name="navigator">Объект доступа к конфигурации модуля политики</param>
        /// <param name="pkiPolicy">Информация о модуле политики</param>
        public override void Initialize(IConfigEntryNavigator navigator, Pki pkiPolicy)
        {
            // Settings are read once per Initialize and are not reread per request.
            var settings = Properties.DefaultPoliciesSettings.GetSettings(navigator);

            this.AllowedEKUs = settings.AllowedEKUs;

            // Guarantees a non-null list so that the Contains calls in VerifyRequest cannot throw.
            if (this.AllowedEKUs == null)
            {
                this.AllowedEKUs = new StringCollection();
            }
        }

        /// <summary>
        /// Проверка запроса
        /// </summary>
        /// <param name="sp">Объект интерфейса доступа к запросу</param>
        /// <param name="newRequest">Флаг, указывающий, представлен ли запрос впервые</param>
        /// <returns>Код возврата VerifyRequest</returns>
        public override VerifyRequestDisposition VerifyRequest(IServerPolicy sp, bool newRequest)
        {
            // Both null and an empty collection count as "no EKUs requested".
            OidCollection requestedOids = (OidCollection)sp.GetRequestProperty("RequestEku");

            // нет запрошенных EKU, используем All или NotAssigned(запрещено)
            if (requestedOids == null || requestedOids.Count == 0)
            {
                // StringCollection.Contains compares ordinally and is case-sensitive, so only the
                // exact entry "ALL" matches.
                if (AllowedEKUs.Contains("ALL"))
                {
                    return VerifyRequestDisposition.Issue;
                }
                else
                {
                    // With no "ALL" entry, a request without EKUs is refused.
                    return VerifyRequestDisposition.Fail;
                }
            }

            OidCollection allowedOids = new OidCollection();
            foreach (Oid oid in requestedOids)
            {
                // Exact OID string match. The "ALL" entry matches no OID here, so it does not
                // admit arbitrary requested EKUs.
                if (this.AllowedEKUs.Contains(oid.Value))
                {
                    // клиент хочет и разрешать
                    allowedOids.Add(oid);
                }
            }

            // For example, a request for {A, B} with only C allowed ends here.
            if (allowedOids.Count == 0)
            {
                // все запрошенные EKU запрещены
                return VerifyRequestDisposition.Fail;
            }
            else
            {
                // если не равны - добавляем перезаписанный
                if (allowedOids.Count != requestedOids.Count)
                {
                    // Fetched only to carry the original criticality over to the replacement
                    // extension.
                    var eku = sp.GetCertificateExtension("2.5.29.37");
                    // For example, a request for {A, B, C} with {A, C} allowed gives counts 2 and
                    // 3, so the extension is rewritten as {A, C}. When every OID is allowed, the
                    // counts match and the extension is left untouched.
                    ExtensionSetEnabledCertificateExtension.SetEnabledCertificateExtension(sp, new X509EnhancedKeyUsageExtension(allowedOids, eku.Critical));

                    string messageTemplate = "В расширение \"{0}\" запроса {1} изменен набор значений на : {2}";
                    object reqid = sp.GetRequestProperty("RequestID");
                    string extensionOid = "2.5.29.37";
                    IEnumerable<string> oidList = from x in allowedOids.Cast<Oid>()
                                                  select x.Value;
                    // The surviving OIDs are listed one per line in the log message.
                    string oidListJoin = string.Join("\n", oidList.ToArray());
                    string formattedMessage = String.Format(
                        CultureInfo.CurrentCulture, messageTemplate, extensionOid, reqid, oidListJoin);

                    Logger.Instance.PulsePolicyLogMessage(this.Description, formattedMessage);
                }

                // Partially or fully allowed sets are both issued.
                return VerifyRequestDisposition.Issue;
            }
        }
    }
}
