// Stand-in for the outside library CryptoPro.Configuration (not available here): the unit of a VariableTimeSpan.
namespace CryptoPro.Configuration
{
    /// <summary>
    /// Unit of a VariableTimeSpan. The sources name only Hour; the others are the units the certsrv
    /// period settings take ("Minutes", "Hours", "Days", "Weeks", "Months", "Years"), so a period
    /// read from configuration or a template has a unit to be stored under. VariableTimeSpan
    /// parses the names in singular and plural.
    /// </summary>
    public enum UnitType
    {
        Hour = 0,
        Day = 1,
        Week = 2,
        Month = 3,
        Year = 4,
        Minute = 5,
        Second = 6,
    }
}
