// Stand-in for the outside library CryptoPro.Configuration (not available here): a validity window (NotBefore, NotAfter) that remembers whether it was changed.
using System;
using CryptoPro.Native;

namespace CryptoPro.Configuration
{
    public class ValidAge
    {
        private readonly DateTimeOffset initialNotBefore;

        private readonly DateTimeOffset initialNotAfter;

        public ValidAge(DateTime notBefore, DateTime notAfter)
            : this(new DateTimeOffset(notBefore.ToUniversalTime(), TimeSpan.Zero), new DateTimeOffset(notAfter.ToUniversalTime(), TimeSpan.Zero))
        {
        }

        /// <summary>Окно от notBefore длиной validity.</summary>
        public ValidAge(DateTimeOffset notBefore, VariableTimeSpan validity)
            : this(notBefore, Checked(validity).AddTo(notBefore))
        {
        }

        /// <summary>Окно от текущего времени (UTC, целые секунды) длиной validity.</summary>
        public ValidAge(VariableTimeSpan validity)
            : this(Now(), validity)
        {
        }

        private ValidAge(DateTimeOffset notBefore, DateTimeOffset notAfter)
        {
            this.NotBefore = this.initialNotBefore = notBefore;
            this.NotAfter = this.initialNotAfter = notAfter;
        }

        public DateTimeOffset NotBefore { get; set; }

        public DateTimeOffset NotAfter { get; set; }

        /// <summary>Изменено ли окно после создания.</summary>
        public bool HasChanges
        {
            get { return this.NotBefore != this.initialNotBefore || this.NotAfter != this.initialNotAfter; }
        }

        /// <summary>Окно непусто: NotBefore раньше NotAfter.</summary>
        public bool IsValid
        {
            get { return this.NotBefore < this.NotAfter; }
        }

        private static DateTimeOffset Now()
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        }

        private static VariableTimeSpan Checked(VariableTimeSpan validity)
        {
            Guard.IsNotNull(validity, "validity");
            return validity;
        }
    }
}
