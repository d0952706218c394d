// Stand-in for the outside library CryptoPro.Configuration (not available here): a period in calendar units (years, months, weeks, days, hours, minutes, seconds).
using System;
using System.Globalization;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// Период из целого числа единиц; месяцы и годы прибавляются по календарю (AddTo). Имя
    /// единицы - имя UnitType в единственном или множественном числе ("Year", "Years", "hours").
    /// </summary>
    public class VariableTimeSpan
    {
        public VariableTimeSpan(UnitType unitType, int units)
        {
            if (!Enum.IsDefined(typeof(UnitType), unitType))
            {
                throw new ArgumentOutOfRangeException("unitType", unitType, "Неизвестная единица периода");
            }

            if (units < 0)
            {
                throw new ArgumentOutOfRangeException("units", units, "Число единиц периода не может быть отрицательным");
            }

            this.PeriodType = unitType;
            this.UnitCount = units;
        }

        public VariableTimeSpan(string period, int units)
            : this(ParseUnit(period), units)
        {
        }

        public VariableTimeSpan(string period, string units)
            : this(ParseUnit(period), ParseCount(units))
        {
        }

        public UnitType PeriodType { get; private set; }

        public int UnitCount { get; private set; }

        public DateTimeOffset AddTo(DateTimeOffset value)
        {
            switch (this.PeriodType)
            {
                case UnitType.Year:
                    return value.AddYears(this.UnitCount);
                case UnitType.Month:
                    return value.AddMonths(this.UnitCount);
                case UnitType.Week:
                    return value.AddDays(7.0 * this.UnitCount);
                case UnitType.Day:
                    return value.AddDays(this.UnitCount);
                case UnitType.Hour:
                    return value.AddHours(this.UnitCount);
                case UnitType.Minute:
                    return value.AddMinutes(this.UnitCount);
                default:
                    return value.AddSeconds(this.UnitCount);
            }
        }

        public override string ToString()
        {
            return this.UnitCount.ToString(CultureInfo.InvariantCulture) + " " + this.PeriodType + "s";
        }

        internal static UnitType ParseUnit(string period)
        {
            if (!string.IsNullOrEmpty(period))
            {
                string name = period.Trim();
                foreach (UnitType unit in Enum.GetValues(typeof(UnitType)))
                {
                    if (string.Equals(name, unit.ToString(), StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, unit + "s", StringComparison.OrdinalIgnoreCase))
                    {
                        return unit;
                    }
                }
            }

            throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "Неизвестная единица периода: \"{0}\"", period), "period");
        }

        private static int ParseCount(string units)
        {
            int count;
            if (!int.TryParse(units, NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "Неверное число единиц периода: \"{0}\"", units), "units");
            }

            return count;
        }
    }
}
