/*
 * Keeps one logger per thread on top of CertSrvEventProvider: Instance, Register and Unregister
 * all act on a thread-static field, so each thread has its own logger and parameter dictionary.
 * Register replaces the calling thread's instance with one configured by audit filter and log
 * level, Unregister disposes and clears it, and the next Instance read on that thread lazily
 * creates an unconfigured one. NewSecurityProvider reuses the stored filter and level.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using PkiService.Eventing;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Логгер.
    /// </summary>
    [CLSCompliant(false)]
    public class Logger : CertSrvEventProvider
    {

        #region static

        /// <summary>
        /// Thread-static, so a logger registered on one thread is invisible to others, which get a
        /// default-constructed logger from Instance.
        /// </summary>
        [ThreadStatic]
        static Logger instance;

        /// <summary>
        /// Singleton.
        /// </summary>
        public static Logger Instance
        {
            get {
                if (instance == null)
                {
                    instance = new Logger();
                }
                return instance;
            }
        }

        /// <summary>
        /// Регистрация.
        /// </summary>
        /// <param name="auditFilter"></param>
        /// <param name="logLevel"></param>
        public static void Register(int auditFilter, int logLevel)
        {
            PkiSrvAuditFilter af = (PkiSrvAuditFilter)auditFilter;
            PkiSrvLogLevel ll = (PkiSrvLogLevel)logLevel;
            instance = new Logger(af, ll);
        }

        /// <summary>
        /// Выключение логирования.
        /// </summary>
        public static void Unregister()
        {
            if (instance != null)
            {
                instance.Dispose();
                instance = null;
            }
        }

        #endregion

        readonly Dictionary<LogParam, string> parameters = new Dictionary<LogParam, string>();
        private readonly PkiSrvAuditFilter tasks;
        private readonly PkiSrvLogLevel level;

        /// <summary>
        /// Used by Instance; tasks and level keep their default enum values, which
        /// NewSecurityProvider then passes on.
        /// </summary>
        private Logger()
        {
        }

        private Logger(PkiSrvAuditFilter tasks, PkiSrvLogLevel level)
            : base(tasks, level)
        {
            this.tasks = tasks;
            this.level = level;
        }

        /// <summary>
        /// Возвращает текущий вычисляемый параметр.
        /// </summary>
        /// <param name="name">Имя параметра.</param>
        /// <returns>Значение параметра.</returns>
        public string GetLogParam(LogParam name)
        {
            string value;
            parameters.TryGetValue(name, out value);
            // A missing name and a name stored with a null value both read as an empty string.
            if (value == null)
            {
                return string.Empty;
            }
            return value;
        }

        /// <summary>
        /// Сохранение вычисляемого параметра.
        /// </summary>
        /// <param name="name">Имя параметра.</param>
        /// <param name="value">Значение параметра.</param>
        public void PutLogParam(LogParam name, string value)
        {
            // Remove followed by Add acts as an overwrite; a null value is accepted and later
            // reads back as empty.
            if (parameters.ContainsKey(name))
            {
                parameters.Remove(name);
            }
            parameters.Add(name, value);
        }

        /// <summary>
        /// Новый провайдер для записи событий аудита.
        /// </summary>
        /// <returns>Объект логгера.</returns>
        public CertSrvSecEventProvider NewSecurityProvider()
        {
            return new CertSrvSecEventProvider(tasks, level);
        }
    }
}
