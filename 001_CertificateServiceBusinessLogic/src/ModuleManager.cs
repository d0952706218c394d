using Unity;

namespace CertificateService.BusinessLogic
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Text;

    using CryptoPro.Configuration;
    using CryptoPro.Native;

    /// <summary>
    /// Загружает и выполняет модули политик обработки запросов
    /// </summary>
    internal sealed class ModuleManager : IDisposable
    {
        /// <summary>
        /// Местоположение иключаемых конфигурационных модулей.
        /// Урл в реестре. Не localizable.
        /// </summary>
        private const string PolicyFolder = "PolicyModules";

        /// <summary>
        /// Имя по умолчанию для модуля политик с настройками параметров
        /// УЦ, значения которых не задействованы в начальной политике.
        /// Урл в реестре. Не localizable.
        /// </summary>
        private const string DefaultModule = "CryptoPro.Default";

        /// <summary>
        /// Местоположение модулей после выдачи.
        /// Урл в реестре. Не localizable.
        /// </summary>
        private const string ExitFolder = "ExitModules";

        /// <summary>
        /// Доступные события выходных модулей.
        /// </summary>
        private ExitModuleEvents exitEventsTotal;

        /// <summary>
        /// Исключительное состояние последней операции.
        /// </summary>
        private Exception lastError;

        /// <summary>
        /// Модули выходных эпилогов в порядке выполнения.
        /// </summary>
        private readonly List<ExitModuleWithEvents> exitModules = new List<ExitModuleWithEvents>();

        /// <summary>
        /// Список активированных модулей политик.
        /// </summary>
        private IEnumerable<IPolicyModule> policyModules = new IPolicyModule[0];

        /// <summary>
        /// Initializes a new instance of the ModuleManager class.
        /// </summary>
        public ModuleManager()
        {
        }

        /// <summary>
        /// Gets the list of loaded exit modules descriptions.
        /// </summary>
        /// <value>Exit modules descriptions.</value>
        public IList<string> ExitDescriptions
        {
            get
            {
                // Descriptions come back in loading order, which is also the order in which
                // notifications run.
                var descriptions = from x in this.exitModules
                    select x.Module.Description;
                return descriptions.ToList();
            }
        }

        /// <summary>
        /// Освобождает ресурсы.
        /// </summary>
        public void Shutdown()
        {
            this.Dispose();
        }

        /// <summary>
        /// Освобождает ресурсы.
        /// </summary>
        public void Dispose()
        {
            // Only policy modules receive Shutdown. Exit modules are not shut down here.
            this.policyModules.ToList().ForEach(x => x.Shutdown());
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Отдает слоту сформированное сообщение об ошибке, 
        /// возникшей в последней операции и обнуляет его.
        /// </summary>
        /// <returns>Исключительное состояние последней операции.</returns>
        public Exception GetLastError()
        {
            // The error is handed out once. A second call returns null until another Verify call
            // fails.
            Exception result = this.lastError;
            this.lastError = null;
            return result;
        }

        /// <summary>
        /// Выполняет образцы политик, зарегистрированных
        /// пока не будет достигнут конец образцов
        /// или пока один из них не выполнит VERIFY_REQUEST_FAILED, VERIFY_REQUEST_DENIED
        /// или VERIFY_REQUEST_PENDING.
        /// </summary>
        /// <param name="server">Server policy module</param>
        /// <param name="newRequest">Is request new, or exist in the queue </param>
        /// <returns>
        /// Рекомендация по обработке запроса.
        /// </returns>
        public VerifyRequestDisposition Verify(IServerPolicy server, bool newRequest)
        {
            // Modules run in the order the provider returned them. The first result other than
            // Issue stops the chain, so later modules never see that request.
            foreach (IPolicyModule module in this.policyModules)
            {
                VerifyRequestDisposition vrd;
                try
                {
                    vrd = module.VerifyRequest(server, newRequest);
                }
                catch (Exception ex)
                {
                    // An exception from any module fails the request immediately. The error is
                    // kept for GetLastError, and the remaining modules are skipped.
                    Logger.Instance.PulsePolicyException(module.Description, "IPolicyModule.VerifyRequest", ex.Message, ex.Source);
                    this.lastError = ex;
                    return VerifyRequestDisposition.Failed;
                }

                if (vrd != VerifyRequestDisposition.Issue)
                {
                    return vrd;
                }
            }

            //// Если все модули разрешили выдачу - тогда выдаем
            return VerifyRequestDisposition.Issue;
        }

        /// <summary>
        ///  Выполняет образцы эпилогов выходных событий, зарегистрированных.
        /// </summary>
        /// <param name="server">Server policy module</param>
        /// <param name="exitEvent">Exit event</param>
        public void ExitNotify(IServerExit server, ExitModuleEvents exitEvent)
        {
            // Быстрый выход.
            if ((this.exitEventsTotal & exitEvent) == 0)
            {
                // exitEventsTotal is the union of all modules' registered events, so an event
                // nobody subscribed to is skipped without walking the list.
                return;
            }

            foreach (ExitModuleWithEvents mwe in this.exitModules)
            {
                // Each module receives only the event bits it registered for. For example,
                // registering Issued|Revoked and raising Issued passes Issued.
                ExitModuleEvents effective = mwe.Events & exitEvent;
                if (effective != 0)
                {
                    try
                    {
                        mwe.Module.Notify(server, effective);
                    }
                    catch (Exception ex)
                    {
                        // A failing exit module is only logged. The rest still get notified, and
                        // the request outcome is not affected.
                        Logger.Instance.PulseExitException(mwe.Module.Description, "ExitNotify", ex.Message, ex.StackTrace);
                    }
                }
            }
        }

        /// <summary>
        ///  Загружает все модули выхода.
        /// </summary>
        /// <param name="navigator">Доступ к данным активных политик через типизированный реестр.</param>
        /// <returns>Количество загруженных модулей выхода.</returns>
        public int InitializeExits(IConfigEntryNavigator navigator)
        {
            Guard.IsNotNull(navigator, "navigator");
            // The navigator for the default module's branch is created once and shared by every
            // exit module with the default prefix.
            IConfigEntryNavigator defaultNavigator = navigator.CreateNavigator(PolicyFolder + "\\" + DefaultModule);
            var settings = CertificateService.BusinessLogic.Properties.InstanceSettings.GetSettings(navigator);
            var activeModules = settings.ActiveExitModules;
            if (activeModules != null)
            {
                this.InitializeActiveExits(navigator, defaultNavigator, activeModules);
            }

            // Returns the total number of loaded exit modules. Calling this again appends to the
            // modules already loaded.
            return this.exitModules.Count;
        }

        /// <summary>
        /// Реконфигурирует загруженные модули политик.
        /// </summary>
        /// <param name="policies">Загруженные экземпляры модулей политик.</param>
        internal void InitializePolicies(IPolicyProvider policies)
        {
            Guard.IsNotNull(policies, "policies");
            // The provider's sequence replaces the previous one as it stands. Verify enumerates it
            // on every call.
            this.policyModules = policies.GetPolicies();
        }

        /// <summary>
        /// Загружает указанные модули выхода
        /// </summary>
        /// <param name="navigator">Типизированный навигатор.</param>
        /// <param name="defaultNavigator">Типизированный навигатор в ветви модуля политик по-умолчанию.</param>
        /// <param name="activeExits">Коллекция адресов активных модулей выхода в реестре.</param>
        private void InitializeActiveExits(IConfigEntryNavigator navigator, IConfigEntryNavigator defaultNavigator, StringCollection activeExits)
        {
            // The event union is rebuilt from the active list only, while exitModules keeps
            // earlier entries, so repeated loading can leave modules whose events are not in the
            // total.
            this.exitEventsTotal = 0;
            foreach (string id in activeExits)
            {
                var mwe = new ExitModuleWithEvents();
                // The module is resolved from the container by its registry id. If resolution
                // fails, the exception leaves the remaining modules unloaded.
                mwe.Module = Unity.Container.Resolve<IExitModule>(id);
                IConfigEntryNavigator moduleNavigator = null;
                // Ids such as "CryptoPro.Default.X" read their settings from the default policy
                // branch. All other ids read from ExitModules\id.
                if (id.StartsWith(DefaultModule + ".", StringComparison.OrdinalIgnoreCase))
                {
                    moduleNavigator = defaultNavigator;
                }
                else
                {
                    var sb = new StringBuilder(ExitFolder);
                    sb.Append('\\');
                    sb.Append(id);
                    moduleNavigator = navigator.CreateNavigator(sb.ToString());
                }

                // The events a module returns from Initialize are the only ones it will ever be
                // notified of.
                mwe.Events = mwe.Module.Initialize(moduleNavigator);
                this.exitEventsTotal |= mwe.Events;
                this.exitModules.Add(mwe);
            }
        }

        /// <summary>
        /// Выходной модуль с разрешёнными эвентами,
        /// которые были зарегистрированы при активации.
        /// Вспомогатальная структура.
        /// </summary>
        private struct ExitModuleWithEvents
        {
            /// <summary>
            /// Экземпляр модуля выхода.
            /// </summary>
            public IExitModule Module;

            /// <summary>
            /// Выходные события, зарегистрированные при активации.
            /// </summary>
            public ExitModuleEvents Events;
        }
    }
}
