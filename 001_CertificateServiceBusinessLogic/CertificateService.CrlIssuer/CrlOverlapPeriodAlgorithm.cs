using System;

namespace CertificateService.CrlIssuer
{
    /// <summary>
    /// How long a CRL stays valid past the next scheduled publication, so that the next CRL has
    /// time to reach every relying party: the configured overlap, or, when none is configured,
    /// a tenth of the validity period but no more than 12 hours; at least one and a half clock
    /// skews, and never longer than the validity period itself.
    /// </summary>
    public class CrlOverlapPeriodAlgorithm
    {
        private static readonly TimeSpan MaximumDefaultOverlap = TimeSpan.FromHours(12);

        private readonly TimeSpan overlapPeriod;
        private readonly TimeSpan previousValidityPeriod;
        private readonly TimeSpan clockSkew;

        /// <param name="overlapPeriod">The configured overlap; zero or less when none is configured.</param>
        /// <param name="previousValidityPeriod">The validity period of the CRL publication schedule.</param>
        /// <param name="clockSkew">The allowed difference between clocks.</param>
        public CrlOverlapPeriodAlgorithm(TimeSpan overlapPeriod, TimeSpan previousValidityPeriod, TimeSpan clockSkew)
        {
            this.overlapPeriod = overlapPeriod;
            this.previousValidityPeriod = previousValidityPeriod;
            this.clockSkew = clockSkew;
        }

        public TimeSpan Query()
        {
            TimeSpan overlap = this.overlapPeriod > TimeSpan.Zero
                ? this.overlapPeriod
                : Min(TimeSpan.FromTicks(this.previousValidityPeriod.Ticks / 10), MaximumDefaultOverlap);

            overlap = Max(overlap, TimeSpan.FromTicks(this.clockSkew.Ticks * 3 / 2));
            if (this.previousValidityPeriod > TimeSpan.Zero)
            {
                overlap = Min(overlap, this.previousValidityPeriod);
            }

            return overlap;
        }

        private static TimeSpan Min(TimeSpan left, TimeSpan right)
        {
            return left < right ? left : right;
        }

        private static TimeSpan Max(TimeSpan left, TimeSpan right)
        {
            return left > right ? left : right;
        }
    }
}
