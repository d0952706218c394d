/*
 * Manages a certification authority instance's configured and running settings: resetting
 * configured settings to the running ones, or applying configured settings, which may also update
 * CRL publication schedules and publish CRLs. Settings and navigators for each source are created
 * lazily on first use and reused afterwards. Applying first computes the publish flags, then, when
 * schedules differ, copies the four schedule values into the running source, sends them to the key
 * service and saves the transaction, then replaces the running settings with the configured ones,
 * reloads Current.Settings and publishes the flagged CRLs.
 */
using System;
using System.Data.Objects.DataClasses;
using CertificateService.BusinessEntities;
using CryptoPro.Configuration;
using CertificateService.BusinessLogic;
using CryptoPro.Cmc;
using PkiService.Eventing;
using CryptoPro.Schedule;

using CertificateService.BusinessLogic.Properties;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Управляет состоянием экземпляра Службы сертификации
    /// </summary>
    public class ServerControlTransaction : CertScript
    {
        /// <summary>
        /// Настройки, как указано в конфигурации
        /// </summary>
        private InstanceSettings configured;
        /// <summary>
        /// Created on first access from the configured navigator and reused for the rest of this
        /// object's life.
        /// </summary>
        private InstanceSettings Configured
        {
            get
            {
                if (configured == null)
                {
                    var source = ConfigEntrySource.Configured;
                    configured = GetSettings(source);
                }
                return configured;
            }
        }

        /// <summary>
        /// Настройки, как указано в Running Settings
        /// </summary>
        private InstanceSettings running;
        /// <summary>
        /// Cached like Configured; ApplySchedulesSettings reloads it through the field after
        /// writing, which needs this property to have been read first.
        /// </summary>
        private InstanceSettings Running
        {
            get
            {
                if (running == null)
                {
                    var source = ConfigEntrySource.Running;
                    running = GetSettings(source);
                }
                return running;
            }
        }

        /// <summary>
        /// Navigator для настроек
        /// </summary>
        private IConfigEntryNavigator configuredNavigator;
        /// <summary>
        /// Navigator для настроек
        /// </summary>
        private IConfigEntryNavigator ConfiguredNavigator
        {
            get
            {
                if (configuredNavigator == null)
                {
                    var source = ConfigEntrySource.Configured;
                    configuredNavigator = GetNavigator(source);
                }
                return configuredNavigator;
            }
        }

        /// <summary>
        /// Navigator для Running Settings
        /// </summary>
        private IConfigEntryNavigator runningNavigator;
        /// <summary>
        /// Navigator для Running Settings
        /// </summary>
        private IConfigEntryNavigator RunningNavigator
        {
            get
            {
                if (runningNavigator == null)
                {
                    var source = ConfigEntrySource.Running;
                    runningNavigator = GetNavigator(source);
                }
                return runningNavigator;
            }
        }

        /// <summary>
        /// Выполняет действия с сервисом сертификации
        /// </summary>
        /// <param name="action">Операция</param>
        public void Run(ServerControlAction action)
        {
            // The name is read before the switch so the log entries carry it.
            string authorityName = Current.AuthorityName;
            Authority authority = Current.Authority;
            switch (action)
            {
                case ServerControlAction.ResetConfiguredSettings:
                    // Reset copies the running settings over the configured ones, discarding
                    // configuration changes that were never applied.
                    authority.ConfiguredSettings = authority.RunningSettings;
                    Logger.Instance.PulseResetConfiguredSettings(authorityName);
                    break;

                case ServerControlAction.ApplyConfiguredSettings:
                    {
                        // The flags are computed before anything is written, because
                        // ApplySchedulesSettings copies the configured schedules into the running
                        // settings, after which MustPublishBaseCrl and MustPublishDeltaCrl would
                        // find no schedule change.
                        bool publishBaseCrl = MustPublishBaseCrl();
                        bool publishDeltaCrl = MustPublishDeltaCrl();
                        // Schedules are written, propagated and saved before the running settings
                        // are replaced by the configured ones.
                        if (MustPropagateSchedules())
                        {
                            ApplySchedulesSettings();
                            PropagateSchedules();
                            Current.Transaction.Save();
                        }
                        authority.RunningSettings = authority.ConfiguredSettings;
                        Current.Settings.Reload();
                        if (publishBaseCrl || publishDeltaCrl)
                        {
                            // A publication failure is logged with the authority name and
                            // rethrown; by then the running settings have already been replaced
                            // and reloaded.
                            try
                            {
                                var transaction = CertScript<PublishCrlsTransaction>.Create(Current);
                                transaction.Run(publishBaseCrl, publishDeltaCrl, false, null, null);
                            }
                            catch (Exception ex)
                            {
                                Logger.Instance.PulseCrlCreationError(Current.AuthorityName, ex.Message);
                                throw;
                            }
                        }
                        Logger.Instance.PulseApplyConfiguredSettings(authorityName);
                        break;
                    }
                default:
                    // Any other action value throws, with the literal text "action" as the
                    // message.
                    throw new NotImplementedException("action");
            }
        }

        /// <summary>
        /// Returns false when the scheduler has no schedule under the name or its schedule does not
        /// match the XML, so a missing scheduler task counts as a change and triggers publication
        /// or propagation.
        /// </summary>
        private static bool ScheduleMatch(string name, string xml)
        {
            var taskScheduler = CrlPublicationTaskScheduler.Create();
            var schedule = taskScheduler.GetScheduleOrDefault(name);
            return (schedule != null) && schedule.Match(xml);
        }


        /// <summary>
        /// Определяет, следует ли публиковать базовый CRL
        /// </summary>
        /// <returns>Следует ли публиковать базовый CRL</returns>
        private bool MustPublishBaseCrl()
        {
            var config = Configured;
            var run = Running;
            // The base CRL is published when the base period, the delta period units or the base
            // schedule change, or when the scheduler disagrees with the configured schedule.
            bool publicationPeriodChanged = config.CRLPeriod != run.CRLPeriod ||
                config.CRLPeriodUnits != run.CRLPeriodUnits ||
                config.CRLDeltaPeriodUnits != run.CRLDeltaPeriodUnits;
            bool publicationScheduleChanged =
                config.CrlPublicationTask != run.CrlPublicationTask ||
                config.CrlPublicationSchedule != run.CrlPublicationSchedule ||
                !ScheduleMatch(config.CrlPublicationTask, config.CrlPublicationSchedule);
            return publicationPeriodChanged || publicationScheduleChanged;
        }

        /// <summary>
        /// Определяет, следует ли публиковать дельта-CRL
        /// </summary>
        /// <returns>Следует ли публиковать дельта-CRL</returns>
        private bool MustPublishDeltaCrl()
        {
            // Publishing a base CRL always brings a delta CRL; this call repeats every base
            // comparison, including the scheduler lookup. Example: only the delta schedule XML
            // changed, so base is false, delta is true and only the delta CRL is published.
            if (MustPublishBaseCrl())
            {
                // если публикуем базовый, дельту тоже нужно
                return true;
            }
            var config = Configured;
            var run = Running;
            bool deltaScheduleChanged = config.CrlDeltaPublicationTask != run.CrlDeltaPublicationTask ||
                                        config.CrlDeltaPublicationSchedule != run.CrlDeltaPublicationSchedule ||
                                        !ScheduleMatch(config.CrlDeltaPublicationTask,
                                            config.CrlDeltaPublicationSchedule);
            return deltaScheduleChanged;
        }

        /// <summary>
        /// Определяет, нужно ли распространить расписания публикации CRL на модули CRL Issuer
        /// </summary>
        /// <returns>Определяет, нужно ли распространить расписания публикации CRL на модули CRL Issuer</returns>
        private bool MustPropagateSchedules()
        {
            var config = Configured;
            var run = Running;
            // Propagation is skipped only when all four schedule values are equal in both sources
            // and both configured schedules match the scheduler; any difference propagates both
            // schedules.
            bool publishScheduleMatch =
                config.CrlPublicationTask == run.CrlPublicationTask &&
                config.CrlPublicationSchedule == run.CrlPublicationSchedule &&
                config.CrlDeltaPublicationTask == run.CrlDeltaPublicationTask &&
                config.CrlDeltaPublicationSchedule == run.CrlDeltaPublicationSchedule &&
                ScheduleMatch(config.CrlPublicationTask, config.CrlPublicationSchedule) &&
                ScheduleMatch(config.CrlDeltaPublicationTask, config.CrlDeltaPublicationSchedule);
            return !publishScheduleMatch;
        }

        /// <summary>
        /// Распространяет расписния на модули CRL Issuer
        /// </summary>
        private void PropagateSchedules()
        {
            // Running already holds the configured schedule values here, written by
            // ApplySchedulesSettings just before.
            var run = Running;
            string authorityName = Current.AuthorityName;
            using (var client = new KeySrvClient())
            {
                string name = run.CrlPublicationTask;
                string xml = run.CrlPublicationSchedule;
                // The base schedule is sent with reason 1 and the delta schedule with reason 2,
                // each under this authority's name.
                const int baseCrlReason = 1;
                client.KeyService.UpdateSchedule(name, authorityName, baseCrlReason, xml);

                name = run.CrlDeltaPublicationTask;
                xml = run.CrlDeltaPublicationSchedule;
                const int deltaCrlReason = 2;
                client.KeyService.UpdateSchedule(name, authorityName, deltaCrlReason, xml);
            }
        }

        /// <summary>
        /// Применяет параметры расписаний
        /// </summary>
        private void ApplySchedulesSettings()
        {
            var config = Configured;
            // Only the four schedule properties are written into the running source here; the rest
            // of the running settings are replaced later in Run by the authority assignment.
            RunningNavigator.SetPropertyValue(String.Empty, "CrlPublicationTask", config.CrlPublicationTask);
            RunningNavigator.SetPropertyValue(String.Empty, "CrlPublicationSchedule", config.CrlPublicationSchedule);
            RunningNavigator.SetPropertyValue(String.Empty, "CrlDeltaPublicationTask", config.CrlDeltaPublicationTask);
            RunningNavigator.SetPropertyValue(String.Empty, "CrlDeltaPublicationSchedule", config.CrlDeltaPublicationSchedule);
            RunningNavigator.Commit();
            // Reloads through the field rather than the property; Run has already read Running
            // through MustPublishBaseCrl, so the field is set.
            running.Reload();
        }

        /// <summary>
        /// Возвращает navigator для запрошенного типа настроек
        /// </summary>
        /// <param name="source">Источник настроек в конфигурации</param>
        /// <returns>Navigator для запрошенного источника</returns>
        private IConfigEntryNavigator GetNavigator(ConfigEntrySource source)
        {
            return new ConfigEntryNavigator(Current.Authority, String.Empty, source);
        }

        /// <summary>
        /// Возвращает настройки экземпляра Службы сертификации
        /// </summary>
        /// <param name="source">Какие параметры (Configured или Running)</param>
        /// <returns>Настройки экземпляра Службы сертификации</returns>
        private InstanceSettings GetSettings(ConfigEntrySource source)
        {
            // Uses the cached navigator for the source, so a source's settings and its navigator
            // property share one navigator object.
            var navigator = source == ConfigEntrySource.Configured ? ConfiguredNavigator : RunningNavigator;
            return InstanceSettings.GetSettings(navigator);
        }
    }
}
