// Stand-in for the outside library CryptoPro.CertEncode (not available here): cuts a time down to a whole number of ticks (seconds, minutes).
using System;

namespace CryptoPro.CertEncode
{
    public static class TruncateDateTime
    {
        /// <summary>Отбрасывает остаток от деления на ticks (смещение сохраняется).</summary>
        public static DateTimeOffset Truncate(DateTimeOffset value, long ticks)
        {
            if (ticks <= 0)
            {
                throw new ArgumentOutOfRangeException("ticks");
            }

            return value.AddTicks(-(value.Ticks % ticks));
        }
    }
}
