/*
 * Turns each named CA event into a fixed event id and message text, then routes it by kind. Audit
 * events go first to the owned CertSrvSecEventProvider; when its filter leaves the category out,
 * the same id and text are written here as information instead, so they still show at the verbose
 * level. Errors, warnings and information all pass through Write. Write drops any event whose
 * minimum level is above the configured one and formats the rest with the current culture into one
 * static TraceSource shared by every instance.
 */
namespace PkiService.Eventing
{
    using System;
    using System.Diagnostics;
    using System.Globalization;

    /// <summary>
    /// The event log of the CA, written to the TraceSource "PkiService.Eventing" (listeners from
    /// the application's system.diagnostics configuration). Operational events pass when the log
    /// level (the LogLevel setting, CERTLOG_*: 0 minimal ... 4 verbose) reaches their severity:
    /// errors from 1 (terse), warnings from 3, information from 4. Audit events go through
    /// <see cref="CertSrvSecEventProvider"/>, which honours the audit filter.
    /// </summary>
    public class CertSrvEventProvider : IDisposable
    {
        /// <summary>
        /// Created with SourceLevels.All, so only the level check in Write filters events;
        /// listeners come from configuration.
        /// </summary>
        private static readonly TraceSource Source = new TraceSource("PkiService.Eventing", SourceLevels.All);

        /// <summary>
        /// Kept as an int so Write can compare it with each kind's minimum level.
        /// </summary>
        private readonly int level;
        /// <summary>
        /// Owned by this instance and disposed with it.
        /// </summary>
        private readonly CertSrvSecEventProvider audit;

        /// <summary>
        /// The level is also passed on, but the security provider keeps only the audit filter.
        /// </summary>
        public CertSrvEventProvider(PkiSrvAuditFilter tasks, PkiSrvLogLevel level)
        {
            this.level = (int)level;
            this.audit = new CertSrvSecEventProvider(tasks, level);
        }

        /// <summary>
        /// No audit, errors only (the default LogLevel).
        /// </summary>
        public CertSrvEventProvider()
            : this(PkiSrvAuditFilter.None, PkiSrvLogLevel.Terse)
        {
        }

        /// <summary>
        /// Source is static, so flushing it also flushes what other instances wrote.
        /// </summary>
        public void Dispose()
        {
            Source.Flush();
            this.audit.Dispose();
        }

        public void LogException(Exception exception)
        {
            // The exception is formatted through {0}, so its ToString text goes into the message.
            this.Error(1, "Исключение: {0}", exception);
        }

        public void PulseApplyConfiguredSettings(string authority)
        {
            // Falls back to an information event 100 when configuration auditing is off.
            this.Audit(CertSrvSecEventProvider.AuditCAConfig, 100, "ЦС \"{0}\": применены настройки конфигурации", authority);
        }

        public void PulseResetConfiguredSettings(string authority)
        {
            this.Audit(CertSrvSecEventProvider.AuditCAConfig, 101, "ЦС \"{0}\": настройки конфигурации сброшены к действующим", authority);
        }

        public void PulseCannotSetPermissions(string message)
        {
            // Written both as audit and as error: the error does not depend on the audit result,
            // so with auditing on the event shows in both sources.
            this.Audit(CertSrvSecEventProvider.AuditCASecurity, 102, "Не удалось изменить права доступа к ЦС: {0}", message);
            this.Error(102, "Не удалось изменить права доступа к ЦС: {0}", message);
        }

        public void PulseCertEnroll(string requestId)
        {
            this.Audit(CertSrvSecEventProvider.AuditCertificate, 110, "Выдан сертификат по запросу {0}", requestId);
        }

        public void PulseCrossCertEnroll(string authority, string certId)
        {
            this.Audit(CertSrvSecEventProvider.AuditCertificate, 111, "ЦС \"{0}\": выдан кросс-сертификат {1}", authority, certId);
        }

        public void PulseRegPending(string requestId)
        {
            this.Audit(CertSrvSecEventProvider.AuditCertificate, 112, "Запрос {0} поставлен в очередь", requestId);
        }

        public void PulseDNCertDenied(string requestId, string comment)
        {
            this.Audit(CertSrvSecEventProvider.AuditCertificate, 113, "Запрос {0} отклонён: {1}", requestId, comment);
        }

        public void PulseCertRevoked(string requestId)
        {
            // Revocation and unrevocation share the revocation-and-CRL audit category with CRL
            // publication.
            this.Audit(CertSrvSecEventProvider.AuditCrl, 120, "Отозван сертификат запроса {0}", requestId);
        }

        public void PulseDNCertUnrevoked(string requestId)
        {
            this.Audit(CertSrvSecEventProvider.AuditCrl, 121, "Отменён отзыв сертификата запроса {0}", requestId);
        }

        public void PulseBaseCrlPublished()
        {
            this.Audit(CertSrvSecEventProvider.AuditCrl, 122, "Опубликован базовый CRL");
        }

        public void PulseDeltaCrlPublished()
        {
            this.Audit(CertSrvSecEventProvider.AuditCrl, 123, "Опубликован дельта-CRL");
        }

        public void PulseBaseCrlPublishedHostName(string path)
        {
            // Information only, so the path is written only at the verbose level.
            this.Information(124, "Базовый CRL опубликован: {0}", path);
        }

        public void PulseDeltaCrlPublishedHostName(string path)
        {
            this.Information(125, "Дельта-CRL опубликован: {0}", path);
        }

        public void PulseBaseCrlPublicationError(string keyIndex, string location, string error, string arg4, string arg5, string arg6)
        {
            // The last three arguments are appended after the error; null ones format as empty
            // text.
            this.Error(130, "Ошибка публикации базового CRL (ключ {0}) в {1}: {2} {3} {4} {5}", keyIndex, location, error, arg4, arg5, arg6);
        }

        public void PulseDeltaCrlPublicationError(string keyIndex, string location, string error, string arg4, string arg5, string arg6)
        {
            this.Error(131, "Ошибка публикации дельта-CRL (ключ {0}) в {1}: {2} {3} {4} {5}", keyIndex, location, error, arg4, arg5, arg6);
        }

        public void PulseCrlCreationError(string authority, string message)
        {
            this.Error(132, "ЦС \"{0}\": ошибка создания CRL: {1}", authority, message);
        }

        public void PulseCACertExpired(string authority, string message, string certVersionId)
        {
            // The format uses {2} before {1}, so the certificate version id comes before the
            // message.
            this.Error(140, "ЦС \"{0}\": истёк срок действия сертификата {2}: {1}", authority, message, certVersionId);
        }

        public void PulseCACertNoInAuth(string certVersionId, string authorityName)
        {
            this.Error(141, "Сертификат {0} не принадлежит ЦС \"{1}\"", certVersionId, authorityName);
        }

        public void PulseCACertRevocationNotchecked(string authority, string message, string certVersionId)
        {
            // A warning, so it passes from the Warning level up, unlike the error events beside
            // it.
            this.Warning(142, "ЦС \"{0}\": не удалось проверить отзыв сертификата {2}: {1}", authority, message, certVersionId);
        }

        public void PulseCACertRevoked(string authority, string message, string certVersionId)
        {
            this.Error(143, "ЦС \"{0}\": сертификат {2} отозван: {1}", authority, message, certVersionId);
        }

        public void PulseCACetInvalid(string authorityName, string message)
        {
            this.Error(144, "ЦС \"{0}\": недействительный сертификат: {1}", authorityName, message);
        }

        public void PulseCannotBuildCertOrChain(string message)
        {
            this.Error(150, "Не удалось построить сертификат или цепочку: {0}", message);
        }

        public void PulseCannotCreateCrossCert(string crossCertDesc, string comment, string message)
        {
            this.Error(151, "Не удалось создать кросс-сертификат {0} ({1}): {2}", crossCertDesc, comment, message);
        }

        public void PulseCrossCertExtensionConflict(string cert, string extensionOid, string reason, string message)
        {
            this.Warning(152, "Кросс-сертификат {0}: конфликт расширения {1} ({2}): {3}", cert, extensionOid, reason, message);
        }

        public void PulseException(string message, string source, string authority, string details)
        {
            // Used for any exception that has a source and an authority.
            this.Error(160, "{0} ({1}, {2}): {3}", message, source, authority, details);
        }

        public void PulseExitException(string module, string source, string message, string details)
        {
            this.Error(161, "Модуль выхода {0} ({1}): {2} {3}", module, source, message, details);
        }

        public void PulsePolicyException(string module, string source, string message, string details)
        {
            this.Error(162, "Модуль политики {0} ({1}): {2} {3}", module, source, message, details);
        }

        public void PulsePolicyLogMessage(string module, string message)
        {
            this.Information(163, "Модуль политики {0}: {1}", module, message);
        }

        public void PulseNoPolicy()
        {
            this.Error(164, "Не удалось загрузить модули политики");
        }

        public void PulseLicenseExceeded()
        {
            this.Error(170, "Превышено число лицензий");
        }

        public void PulseProcessRequestFailed(string requestId, string reason)
        {
            this.Error(171, "Не удалось обработать запрос {0}: {1}", requestId, reason);
        }

        public void PulseRegBadCertPeriod(string authority, string message)
        {
            this.Error(172, "ЦС \"{0}\": неверный срок действия в настройках: {1}", authority, message);
        }

        public void PulseRegBadSubjectTemplate(string authority, string message)
        {
            this.Error(173, "ЦС \"{0}\": неверный шаблон субъекта: {1}", authority, message);
        }

        public void PulseUnableIndentifyRegAuthority(string authority, string message)
        {
            this.Error(174, "ЦС \"{0}\": не удалось определить центр регистрации: {1}", authority, message);
        }

        /// <summary>
        /// When the security provider writes the event, nothing more is done. Otherwise it becomes
        /// information with the same id. With no audit filter and a verbose level, event 122 lands
        /// in this source; at the terse level it is dropped.
        /// </summary>
        private void Audit(int category, int eventId, string format, params object[] args)
        {
            if (this.audit.Audit(category, eventId, format, args))
            {
                return;
            }

            this.Information(eventId, format, args);
        }

        private void Error(int eventId, string format, params object[] args)
        {
            // Terse is the lowest minimum, so errors pass at every level but 0.
            this.Write(TraceEventType.Error, (int)PkiSrvLogLevel.Terse, eventId, format, args);
        }

        private void Warning(int eventId, string format, params object[] args)
        {
            this.Write(TraceEventType.Warning, (int)PkiSrvLogLevel.Warning, eventId, format, args);
        }

        private void Information(int eventId, string format, params object[] args)
        {
            this.Write(TraceEventType.Information, (int)PkiSrvLogLevel.Verbose, eventId, format, args);
        }

        private void Write(TraceEventType type, int minimumLevel, int eventId, string format, object[] args)
        {
            // With level 2, errors (minimum Terse) pass while warnings (minimum Warning) are
            // dropped; level 0 drops everything, errors included.
            if (this.level < minimumLevel)
            {
                return;
            }

            // The message is built before tracing, so the format and its arguments must agree or
            // string.Format throws.
            Source.TraceEvent(type, eventId, string.Format(CultureInfo.CurrentCulture, format, args));
        }
    }
}
