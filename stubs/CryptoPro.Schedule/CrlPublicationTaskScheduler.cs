// Stand-in for the Windows Task Scheduler as CryptoPro.Schedule drives it (not available here): tasks are files in a folder that a setting names.
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CryptoPro.Schedule
{
    /// <summary>
    /// Keeps the scheduled CRL publication tasks of the CAs, one XML file per task
    /// (&lt;task name&gt;.xml: the authority, the program and arguments to run, and the
    /// <see cref="Schedule"/>) in the folder named by the appSettings key
    /// "CrlPublicationTaskFolder" (relative to the application's folder; default:
    /// CryptoPro\CrlPublicationTasks under the user's local application data). Nothing runs the tasks: they are kept for the service host, which reads
    /// their schedules.
    /// </summary>
    public class CrlPublicationTaskScheduler
    {
        public const string FolderSettingName = "CrlPublicationTaskFolder";

        /// <summary>
        /// Period of the base CRL task a new CA gets (its default CRL period, one week).
        /// </summary>
        public static readonly TimeSpan DefaultBaseInterval = TimeSpan.FromDays(7);

        /// <summary>
        /// Period of the delta CRL task a new CA gets.
        /// </summary>
        public static readonly TimeSpan DefaultDeltaInterval = TimeSpan.FromDays(1);

        private CrlPublicationTaskScheduler(string folder)
        {
            this.Folder = folder;
        }

        public string Folder { get; private set; }

        public static CrlPublicationTaskScheduler Create()
        {
            string folder = ConfigurationManager.AppSettings[FolderSettingName];
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CryptoPro"),
                    "CrlPublicationTasks");
            }

            folder = Environment.ExpandEnvironmentVariables(folder);
            return new CrlPublicationTaskScheduler(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder));
        }

        public string TaskName(Guid authorityId, bool delta)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                delta ? "CrlDeltaPublication_{0:D}" : "CrlPublication_{0:D}",
                authorityId);
        }

        /// <summary>
        /// Creates (or replaces) the task with the default schedule: from now on, weekly for the
        /// base CRL, daily for the delta CRL.
        /// </summary>
        public void InitialCreateTask(string taskName, string authorityName, string program, bool delta)
        {
            var schedule = new Schedule(DateTime.Now, delta ? DefaultDeltaInterval : DefaultBaseInterval);
            this.RenewTask(taskName, authorityName, program, schedule, delta);
        }

        /// <summary>
        /// Writes the task with the given schedule, replacing what was there.
        /// </summary>
        public void RenewTask(string taskName, string authorityName, string program, Schedule schedule, bool delta)
        {
            CheckTaskName(taskName);
            if (schedule == null)
            {
                throw new ArgumentNullException("schedule");
            }

            Directory.CreateDirectory(this.Folder);
            var task = new XElement(
                "Task",
                new XAttribute("Name", taskName),
                new XAttribute("Authority", authorityName ?? string.Empty),
                new XAttribute("Delta", delta),
                new XElement("Program", program ?? string.Empty),
                new XElement("Arguments", Arguments(authorityName, delta)),
                new XElement("Schedule", schedule.Serialize()));
            task.Save(this.TaskPath(taskName));
        }

        /// <summary>
        /// Gives the task a new schedule and keeps what it runs; a task that does not exist is
        /// created with no program.
        /// </summary>
        public void RenewSchedule(string taskName, string authorityName, Schedule schedule, bool delta)
        {
            CheckTaskName(taskName);
            string path = this.TaskPath(taskName);
            if (!File.Exists(path))
            {
                this.RenewTask(taskName, authorityName, null, schedule, delta);
                return;
            }

            XElement task = XElement.Load(path);
            task.SetElementValue("Schedule", schedule.Serialize());
            task.Save(path);
        }

        /// <summary>
        /// Removes the task; a task that does not exist is left alone.
        /// </summary>
        public void DeleteTask(string taskName)
        {
            CheckTaskName(taskName);
            string path = this.TaskPath(taskName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// The schedule of the task, or null when there is no such task.
        /// </summary>
        public Schedule GetScheduleOrDefault(string taskName)
        {
            if (string.IsNullOrEmpty(taskName))
            {
                return null;
            }

            string path = this.TaskPath(taskName);
            if (!File.Exists(path))
            {
                return null;
            }

            XElement task = XElement.Load(path);
            var schedule = new Schedule();
            schedule.Deserialize((string)task.Element("Schedule"));
            return schedule;
        }

        private static string Arguments(string authorityName, bool delta)
        {
            return string.Format(CultureInfo.InvariantCulture, "-config \"{0}\" -CRL{1}", authorityName, delta ? " delta" : string.Empty);
        }

        private static void CheckTaskName(string taskName)
        {
            if (string.IsNullOrEmpty(taskName))
            {
                throw new ArgumentException("Не задано имя задачи", "taskName");
            }
        }

        private string TaskPath(string taskName)
        {
            char[] invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':' }).ToArray();
            string fileName = new string(taskName.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
            return Path.Combine(this.Folder, fileName + ".xml");
        }
    }
}
