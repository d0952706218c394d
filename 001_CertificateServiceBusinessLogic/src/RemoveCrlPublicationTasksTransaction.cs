using System;
using System.Diagnostics.CodeAnalysis;

using CertificateService.BusinessEntities;
using CertificateService.BusinessLogic.Properties;
using CryptoPro.Configuration;
using CryptoPro.Diagnostics;
using CryptoPro.Schedule;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Процесс удаления задач по публикации списков отзыва (CRL).
    /// </summary>
    public class RemoveCrlPublicationTasksTransaction : CertScript
    {
        /// <summary>
        /// Событие, позволяющее определить, следует ли удалять задачу по публикации списков отзыва.
        /// Используется механизмом регистрации параметров служб сертификатов для остановки или повторного запуска задач.
        /// </summary>
        public event Func<string, bool> QueryDeleteTask;

        /// <summary>
        /// Событие, сообщающее об отмене действий, выполняемых над задачей по публикации списков отзыва.
        /// Используется механизмом регистрации параметров служб сертификатов для остановки или повторного запуска задач.
        /// </summary>
        public event Action<string> SkipDeleteTask;

        /// <summary>
        /// Событие, сообщающее о действии, выполняемом непосредственно перед удалением задачи по публикации списков отзыва.
        /// Используется механизмом регистрации параметров служб сертификатов для остановки или повторного запуска задач.
        /// </summary>
        public event Action<string> BeforeDeleteTask;

        /// <summary>
        /// Событие, сообщающее о действии, выполняемом непосредственно после удаления задачи по публикации списков отзыва.
        /// Используется механизмом регистрации параметров служб сертификатов для остановки или повторного запуска задач.
        /// </summary>
        public event Action<string> AfterDeleteTask;

        /// <summary>
        /// Реализация бизнес-логики для удаления всех регистраций служб сертификатов, выполняемых для конкретного экземпляра.
        /// </summary>
        public void Run()
        {
            // Handlers are copied to locals once, so every authority in this run sees the same
            // subscriber set even if handlers are attached or detached mid-loop.
            Func<string, bool> query = QueryDeleteTask;
            Action<string> skip = SkipDeleteTask;
            Action<string> before = BeforeDeleteTask;
            Action<string> after = AfterDeleteTask;

            CertificateServiceRepository repository = Current.Repository;
            // Runs over every stored authority, not only the current one; a failure on one
            // authority is logged inside TryRemoveTasks and the loop moves on to the next.
            foreach (Authority ca in repository.Authorities)
            {
                // The authority string passed on is the identifier in text form, whereas
                // RemoveAuthorityTransaction passes the instance name through the overload below.
                string authority = ca.AuthorityId.ToString();
                TryRemoveTasks(ca, authority, query, skip, before, after);
            }
        }

        /// <summary>
        /// Overload with no handlers: every task is deleted unconditionally and nobody is notified.
        /// </summary>
        internal static void TryRemoveTasks(Authority ca, string authority)
        {
            TryRemoveTasks(ca, authority, null, null, null, null);
        }

        /// <summary>
        /// Any exception, including one thrown by a handler, is logged and swallowed, so callers
        /// never learn whether the tasks were removed.
        /// </summary>
        static void TryRemoveTasks(Authority ca, string authority, Func<string, bool> query, Action<string> skip, Action<string> before, Action<string> after)
        {
            try
            {
                var navigator = new ConfigEntryNavigator(ca);
                var settings = InstanceSettings.GetSettings(navigator);
                var scheduler = CrlPublicationTaskScheduler.Create();

                // The full-list task is removed before the delta task; if the first removal
                // throws, the delta task is left in place.
                string task = settings.CrlPublicationTask;
                RemoveTask(scheduler, task, query, skip, before, after);

                task = settings.CrlDeltaPublicationTask;
                RemoveTask(scheduler, task, query, skip, before, after);
            }
            catch (Exception ex)
            {
                Logging.New().Trace().Error().Write(ex.ToString());
            }
        }

        static void RemoveTask(CrlPublicationTaskScheduler scheduler, string task, Func<string, bool> query, Action<string> skip, Action<string> before, Action<string> after)
        {
            // With no query handler the task is always deleted; with one, its answer alone
            // decides, and a false answer raises skip instead of deleting.
            bool delete = query == null || query(task);

            if (delete)
            {
                if (before != null)
                    before(task);

                // before and after bracket only the scheduler call; if DeleteTask throws, after is
                // not raised.
                scheduler.DeleteTask(task);

                if (after != null)
                    after(task);
            }
            else
            {
                if (skip != null)
                    skip(task);
            }
        }
    }
}
