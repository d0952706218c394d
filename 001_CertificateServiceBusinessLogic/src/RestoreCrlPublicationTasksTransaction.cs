/*
 * Recreates the scheduled CRL publication tasks for every authority in the repository: one full
 * CRL task and one delta CRL task each. It uses the given certutil2 path, or Utility.Certutil2 by
 * default. Each task named in the authority's instance settings is first created if the scheduler
 * lacks it. Its schedule is then loaded from settings and the task renewed, so existing tasks are
 * brought into line with the stored settings.
 */
namespace CertificateService.BusinessLogic
{
    using BusinessEntities;

    public class RestoreCrlPublicationTasksTransaction : CertScript
    {
        public void Run()
        {
            this.Run(Utility.Certutil2);
        }

        public void Run(string certutil2Path)
        {
            var repo = this.Current.Repository;

			foreach (var authority in repo.Authorities)
			{
			    // The authority id string serves only as context in the log entry if restoring
			    // fails.
			    var node = authority.AuthorityId.ToString();
			    TryRestoreTasks(authority, node, certutil2Path);
			}
 		}

		/// <summary>
		/// Any exception is logged and swallowed, so one authority with bad settings or scheduler
		/// errors does not stop restoring tasks for the others.
		/// </summary>
		private static void TryRestoreTasks(Authority ca, string authority, string certutil2Path)
		{
			try
			{
				var navigator = new ConfigEntryNavigator(ca);

                var caSettings = CertificateService.BusinessLogic.Properties.InstanceSettings.GetSettings(navigator);

				var scheduler = CryptoPro.Schedule.CrlPublicationTaskScheduler.Create();

			    // Task Scheduler - CRL Publishing Task mandatory
                // Публикация по периоду действия издаваемых CRL
			    var simpleName = AuthoritySimpleName.GetSimpleName(ca);

                // [2] Последний действующий CRL.
                var actualName = caSettings.CrlPublicationTask;
                if (scheduler.GetScheduleOrDefault(actualName) == null)
                {
                    scheduler.InitialCreateTask(actualName, simpleName, certutil2Path, false);
                }
                // The schedule is read again after any creation, so it is never the null found
                // before. Deserialize then replaces it with the stored schedule.
                var actualSchedule = scheduler.GetScheduleOrDefault(actualName);
                actualSchedule.Deserialize(caSettings.CrlPublicationSchedule);
                scheduler.RenewTask(actualName, simpleName, certutil2Path, actualSchedule, false);

                // [3] Последние действующие дельта CRL
                var deltaActualName = caSettings.CrlDeltaPublicationTask;
                if (scheduler.GetScheduleOrDefault(deltaActualName) == null)
                {
                    // The last argument is true for the delta task and false for the full CRL task
                    // above.
                    scheduler.InitialCreateTask(deltaActualName, simpleName, certutil2Path, true);
                }
                var deltaActualSchedule = scheduler.GetScheduleOrDefault(deltaActualName);
                deltaActualSchedule.Deserialize(caSettings.CrlDeltaPublicationSchedule);
                scheduler.RenewTask(deltaActualName, simpleName, certutil2Path, deltaActualSchedule, true);
			}
			catch (System.Exception ex)
			{
				// An error in the full CRL task stops this authority before its delta task is
				// handled.
				Logger.Instance.PulseException("Не удалось восстановить задания публикации CRL", "RestoreCrlPublicationTasksTransaction", authority, ex.Message);
			}
		}
    }
}
