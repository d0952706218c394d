// Stand-in for the outside library CryptoPro.Schedule (not available here): only the members the sources call.
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace CryptoPro.Schedule
{
    /// <summary>
    /// The trigger of a CRL publication task: runs at a start time (local wall-clock time) and
    /// then every interval, as a Windows Task Scheduler time trigger with repetition does.
    /// Serialized as
    /// <c>&lt;Schedule&gt;&lt;StartBoundary&gt;2024-01-01T00:00:00&lt;/StartBoundary&gt;&lt;Interval&gt;P7D&lt;/Interval&gt;&lt;Enabled&gt;true&lt;/Enabled&gt;&lt;/Schedule&gt;</c>.
    /// </summary>
    public class Schedule
    {
        private const string RootElement = "Schedule";
        private const string StartElement = "StartBoundary";
        private const string IntervalElement = "Interval";
        private const string EnabledElement = "Enabled";

        public Schedule()
            : this(DateTime.Now, TimeSpan.FromDays(1))
        {
        }

        public Schedule(DateTime startBoundary, TimeSpan interval)
        {
            this.StartBoundary = Truncate(startBoundary);
            this.Interval = interval;
            this.Enabled = true;
        }

        /// <summary>
        /// Task Scheduler status codes (SCH_S_*).
        /// </summary>
        public enum TaskStatus
        {
            SCH_S_TASK_READY = 0x00041300,
            SCH_S_TASK_RUNNING = 0x00041301,
            SCH_S_TASK_DISABLED = 0x00041302,
            SCH_S_TASK_HAS_NOT_RUN = 0x00041303,
            SCH_S_TASK_NO_MORE_RUNS = 0x00041304,
            SCH_S_TASK_NOT_SCHEDULED = 0x00041305,
        }

        /// <summary>
        /// The first run, local wall-clock time, to the second.
        /// </summary>
        public DateTime StartBoundary { get; set; }

        /// <summary>
        /// Time between runs; zero or less means the task is not scheduled.
        /// </summary>
        public TimeSpan Interval { get; set; }

        public bool Enabled { get; set; }

        public Schedule.TaskStatus Status
        {
            get
            {
                if (!this.Enabled || this.Interval <= TimeSpan.Zero)
                {
                    return TaskStatus.SCH_S_TASK_NOT_SCHEDULED;
                }

                return DateTime.Now < this.StartBoundary ? TaskStatus.SCH_S_TASK_HAS_NOT_RUN : TaskStatus.SCH_S_TASK_READY;
            }
        }

        public string Serialize()
        {
            var element = new XElement(
                RootElement,
                new XElement(StartElement, this.StartBoundary.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)),
                new XElement(IntervalElement, XmlConvert.ToString(this.Interval)),
                new XElement(EnabledElement, XmlConvert.ToString(this.Enabled)));
            return element.ToString(SaveOptions.DisableFormatting);
        }

        public void Deserialize(string serialized)
        {
            Schedule parsed = Parse(serialized);
            this.StartBoundary = parsed.StartBoundary;
            this.Interval = parsed.Interval;
            this.Enabled = parsed.Enabled;
        }

        /// <summary>
        /// Whether the serialized schedule runs at the same times as this one; text that is not a
        /// schedule does not match.
        /// </summary>
        public bool Match(string serialized)
        {
            Schedule other;
            try
            {
                other = Parse(serialized);
            }
            catch (FormatException)
            {
                return false;
            }

            return other.StartBoundary == this.StartBoundary
                && other.Interval == this.Interval
                && other.Enabled == this.Enabled;
        }

        /// <summary>
        /// The first run strictly after <paramref name="time"/>; DateTime.MinValue when the task is
        /// not scheduled.
        /// </summary>
        public DateTime NextRunTimeAfter(DateTime time)
        {
            if (this.Status == TaskStatus.SCH_S_TASK_NOT_SCHEDULED)
            {
                return DateTime.MinValue;
            }

            if (time < this.StartBoundary)
            {
                return this.StartBoundary;
            }

            long periods = (time - this.StartBoundary).Ticks / this.Interval.Ticks + 1;
            return this.StartBoundary.AddTicks(periods * this.Interval.Ticks);
        }

        /// <summary>
        /// The latest run time of the schedule not later than now (counted back from the start
        /// when the first run is still ahead); DateTime.MinValue when the task is not scheduled.
        /// </summary>
        public DateTime MostRecentRunTime()
        {
            if (this.Status == TaskStatus.SCH_S_TASK_NOT_SCHEDULED)
            {
                return DateTime.MinValue;
            }

            long elapsed = (DateTime.Now - this.StartBoundary).Ticks;
            long interval = this.Interval.Ticks;
            long periods = elapsed >= 0 ? elapsed / interval : -((-elapsed + interval - 1) / interval);
            return this.StartBoundary.AddTicks(periods * interval);
        }

        private static Schedule Parse(string serialized)
        {
            if (string.IsNullOrEmpty(serialized))
            {
                throw new FormatException("Расписание не задано");
            }

            try
            {
                XElement element = XElement.Parse(serialized);
                XElement start = element.Element(StartElement);
                XElement interval = element.Element(IntervalElement);
                if (element.Name.LocalName != RootElement || start == null || interval == null)
                {
                    throw new FormatException("Неверный формат расписания");
                }

                var schedule = new Schedule(
                    DateTime.ParseExact(start.Value, "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None),
                    XmlConvert.ToTimeSpan(interval.Value));
                XElement enabled = element.Element(EnabledElement);
                schedule.Enabled = enabled == null || XmlConvert.ToBoolean(enabled.Value);
                return schedule;
            }
            catch (XmlException ex)
            {
                throw new FormatException("Неверный формат расписания", ex);
            }
        }

        private static DateTime Truncate(DateTime time)
        {
            return new DateTime(time.Ticks - (time.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Unspecified);
        }
    }
}
