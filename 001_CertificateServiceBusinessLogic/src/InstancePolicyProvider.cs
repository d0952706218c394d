using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using CertificateService.BusinessLogic.Properties;
using CryptoPro.CertEncode;
using CryptoPro.Configuration;
using CryptoPro.Native;
using CryptoPro.Native.CertSrv;
using Unity;
using System.Text;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Предоставляет политику для конкретного экземпляра ЦС.
    /// </summary>
    public class InstancePolicyProvider : IPolicyProvider
    {
        /// <summary>
        /// Папка, в которой расположены дочерние политики. 
        /// $(CAPath)\PolicyModules
        /// </summary>
        private const String PolicyFolder = "PolicyModules";

        /// <summary>
        /// Дочерняя политика по умолчанию:
        /// $(CAPath)\PolicyModules\CryptoPro.Default
        /// </summary>
        private const String DefaultModule = "CryptoPro.Default";

        /// <summary>
        /// Модуль политики Microsoft по умолчанию:
        /// $(CAPath)\PolicyModules\CertificateAuthority_MicrosoftDefault.Policy
        /// </summary>
        private const String MSDefaultModule = "CertificateAuthority_MicrosoftDefault.Policy";

        // Контейнер Unity, используемый для создания экземпляров политик.
        private static IUnityContainer container;

        /// <summary>
        /// Конфигурация экземпляра ЦС.
        /// </summary>
        private IConfigEntryNavigator navigator;
    
        /// <summary>
        /// Конфигурация политики.
        /// </summary>
        private Pki pki;

        /// <summary>
        /// Создает новый экземпляр класса InstancePolicyProvider.
        /// </summary>
        /// <param name="navigator">
        /// Конфигурация экземпляра ЦС.
        /// </param>
        /// <param name="pki">
        /// Конфигурация политики.
        /// </param>
        public InstancePolicyProvider(IConfigEntryNavigator navigator, Pki pki)
        {
            Guard.IsNotNull(navigator, "navigator");
            Guard.IsNotNull(pki, "pki");

            this.navigator = navigator;
            this.pki = pki;
        }

        /// <summary>
        /// Запрос на собственный сертификат ЦС: ключ ЦС загружен только для самоподписи
        /// (CRT_DIGITAL_SIGNATURE), и перед финальной политикой выполняется политика корневого ЦС.
        /// </summary>
        internal bool IsSelfSigning { get; set; }

        /// <summary>
        /// Контейнер, используемый для создания экземпляров политик.
        /// </summary>
        private static IUnityContainer Container
        {
            get
            {
                // Lazy and unsynchronized; concurrent first access may read Unity.Container twice.
                if (null == container)
                {
                    container = Unity.Container;
                }

                return container;
            }
        }
                
        /// <summary>
        /// Возвращает все политики, которые должны быть использованы для данного
        /// экземпляра ЦС.
        /// </summary>
        /// <returns>
        /// Список политик.
        /// </returns>
        IEnumerable<IPolicyModule> IPolicyProvider.GetPolicies()
        {
            // NOTE: безопасно выполнять инициализацию любых провайдеров данных, не
            // относящихся к реестру: в настоящий момент в принципе не видно
            // нужды в "интересных" конструкторах калссов политик.

            InstanceSettings instanceSettings = InstanceSettings.GetSettings(this.navigator);
            // Default-module settings live under PolicyModules\CryptoPro.Default below the CA
            // configuration.
            IConfigEntryNavigator defaultNavigator = this.navigator.CreateNavigator(PolicyFolder + '\\' + DefaultModule);


            // Инициализируем политику по умолчанию:

            // * Расширения в запросах на сертификат.
            var initPolicy = new InitialPolicy(
                new UrlPatternCollection(instanceSettings.CRLPublicationURLs),
                new UrlPatternCollection(instanceSettings.CACertPublicationURLs));
            initPolicy.Initialize(defaultNavigator, this.pki);

            // * Обработка шаблонов.
            var templPolicy = new TemplatePolicy(
                new UrlPatternCollection(instanceSettings.CRLPublicationURLs),
                new UrlPatternCollection(instanceSettings.CACertPublicationURLs));
            templPolicy.Initialize(defaultNavigator, this.pki);

            // * Срок действия сертификатов.
            VariableTimeSpan renewalCertValidity;
            VariableTimeSpan validity, privateKeyValidity;
            // Invalid period settings are logged against the authority and rethrown, so no policy
            // chain is built.
            try
            {
                renewalCertValidity = new VariableTimeSpan(
                    instanceSettings.RenewalValidityPeriod, 
                    instanceSettings.RenewalValidityPeriodUnits);
                validity = new VariableTimeSpan(
                    instanceSettings.ValidityPeriod, 
                    instanceSettings.ValidityPeriodUnits);
                privateKeyValidity = new VariableTimeSpan(
                    instanceSettings.PrivateKeyValidityPeriod,
                    instanceSettings.PrivateKeyValidityPeriodUnits);
            }
            catch (Exception e)
            {
                var authority = Logger.Instance.GetLogParam(LogParam.Authority);
                Logger.Instance.PulseRegBadCertPeriod(authority, e.Message);
                throw;
            }

            // Верхняя часть политики (включает остальную):
            // * определяет срок действия сертификата и запроса на него.
            var ultPolicy = new UltimatePolicy(
                renewalCertValidity, 
                validity, 
                privateKeyValidity, 
                GetMSDefaultPolicyRequestDisposition(this.navigator));
            // Passes null instead of the pki.
            ultPolicy.Initialize(defaultNavigator, null);
            IEnumerable<IPolicyModule> last = this.IsSelfSigning
                ? GetRootIssuingPolicy(this.navigator).Concat(new IPolicyModule[] { ultPolicy })
                : new IPolicyModule[] { ultPolicy };


            // Политики из раздела "ActivePolicyModules":
            //
            // * Алгоритм, используемый при определении ответственного 
            //   за сертификат (<see cref="CryptoPro.Configuration.IPolicyOwner.GetPolicyOwner"/>).
            //   Внимание: в дочерних политиках ЦС
            //    ("PolicyModules/CryptoPro.Quorum/ActivePolicyModules") 
            //   эта политика не обязательна.
            //
            // * Прочие политики, например, генерация субъекта нового
            //   сертификата "PolicyModules\CryptoPro.Quorum.SubjectGenerator"
            //
            //   См. также проверку политики:
            //   CAManager.Current.EnsureActivePolicyModulesCheckedOut()
            if (null != instanceSettings.ActivePolicyModules)
            {
                try
                {
                    IEnumerable<IPolicyModule> activeModules =
                        this.InitializeActivePolicies(
                             this.navigator, defaultNavigator, instanceSettings.ActivePolicyModules);
                    // The order is initial, template, active modules, then ultimate last. Union
                    // also removes duplicate module instances.
                    return new IPolicyModule[] { initPolicy, templPolicy }.Union(activeModules).Union(last);
                }
                catch (Exception e)
                {
                    Logger.Instance.PulseNoPolicy();
                    Logger.Instance.LogException(e);
                    throw;
                }
            }
            else
            {
                // Without ActivePolicyModules only the three default modules run (and the root CA
                // policy before the ultimate one for the CA's own certificate).
                return new IPolicyModule[] { initPolicy, templPolicy }.Concat(last);
            }
        }

        /// <summary>
        /// Возвращает политику корневого ЦС.
        /// </summary>
        /// <param name="navigator">
        /// Конфигурация экземпляра ЦС.
        /// </param>
        /// <returns>
        /// Политика корневого ЦС.
        /// </returns>
        private static IEnumerable<IPolicyModule> GetRootIssuingPolicy(IConfigEntryNavigator navigator)
        {
            // Читаем из секции "CTN_OwnerPolicyName". Исключение в случае отсутствия
            // не требуется: используем эталонную реализацию для этого случая.

            VariableTimeSpan renewalCertValidity, rootCertValidity;
            InstanceSettings instanceSettings;
            try
            {
                instanceSettings = InstanceSettings.GetSettings(navigator);
                renewalCertValidity = new VariableTimeSpan(
                    instanceSettings.RenewalValidityPeriod,
                    instanceSettings.RenewalValidityPeriodUnits);
                // The root validity is fixed at one year here, not read from settings.
                rootCertValidity = new VariableTimeSpan("Years", 1);
            }
            catch (Exception e)
            {
                var authority = Logger.Instance.GetLogParam(LogParam.Authority);
                Logger.Instance.PulseRegBadCertPeriod(authority, e.Message);
                throw;
            }

            IConfigEntryNavigator navigatorCAPolicy = navigator.CreateNavigator("CAPolicy");
            var policySettings = CAPolicySettings.GetSettings(navigatorCAPolicy);

            // Renewal validity goes to the certificate-validity parameter and the one-year span to
            // the private-key parameter.
            var rootPolicy = new RootIssuingPolicy(renewalCertValidity, rootCertValidity, policySettings);

            IConfigEntryNavigator defaultNavigator = navigator.CreateNavigator(PolicyFolder + '\\' + DefaultModule);
            rootPolicy.Initialize(defaultNavigator, null);

            return new IPolicyModule[] { rootPolicy };
        }

        /// <summary>
        /// Запрашивает флаг от политики микрософт по умолчанию.
        /// </summary>
        /// <param name="navigator">ЦС.</param>
        /// <returns>Флаг.</returns>
        private static RegRequestDisposition GetMSDefaultPolicyRequestDisposition(IConfigEntryNavigator navigator)
        {
            Object requestDisposition =
                navigator.GetPropertyValueOrDefault(
                    PolicyFolder + '\\' + MSDefaultModule,
                    "RequestDisposition");

            // A missing RequestDisposition value defaults to Failed | Pending; a stored value must
            // be an Int32 or the cast throws.
            return null == requestDisposition
                ? RegRequestDisposition.Failed | RegRequestDisposition.Pending
                : (RegRequestDisposition)(Int32)requestDisposition;
        }

        /// <summary>
        /// Возвращает политики, перечисленные в разделе "ActivePolicyModules".
        /// </summary>
        /// <param name="navigator">
        /// Доступ к дочерней политике.
        /// </param>
        /// <param name="defaultNavigator">
        /// Доступ к политике "CryptoPro.Default".
        /// </param>
        /// <param name="activePolicies">
        /// Список политик, для котрых следует выполнить инициализацию.
        /// </param>
        /// <returns>
        /// Список политик.
        /// </returns>
        private IEnumerable<IPolicyModule> InitializeActivePolicies(
            IConfigEntryNavigator navigator,
            IConfigEntryNavigator defaultNavigator,
            StringCollection activePolicies)
        {
            List<IPolicyModule> modules = new List<IPolicyModule>();
            
            IPolicyModule policy;
            IConfigEntryNavigator nav;

            foreach (String policyName in activePolicies)
            {
                // Each name must be registered in the Unity container, otherwise Resolve throws
                // and the whole chain fails.
                policy = Container.Resolve<IPolicyModule>(policyName);

                nav = null;

                // Names prefixed "CryptoPro.Default." share the default module's configuration,
                // matched case-insensitively; others get PolicyModules\<name>.
                if (policyName.StartsWith("CryptoPro.Default.", StringComparison.OrdinalIgnoreCase))
                {
                    // Ведет в папку "PolicyModules\CryptoPro.Default".
                    nav = defaultNavigator;
                }
                else
                {
                    StringBuilder sb = new StringBuilder(PolicyFolder);
                    sb.Append('\\');
                    sb.Append(policyName);

                    nav = navigator.CreateNavigator(sb.ToString());
                }

                policy.Initialize(nav, this.pki);
                // Modules keep the configured order.
                modules.Add(policy);
            }

            return modules;
        }
    }
}
