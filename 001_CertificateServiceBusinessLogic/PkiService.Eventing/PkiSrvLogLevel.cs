namespace PkiService.Eventing
{
    /// <summary>
    /// How much is logged, the LogLevel setting, with the certsrv CERTLOG_* levels: each level
    /// logs what the lower ones do and more (a level, not a set of bits).
    /// </summary>
    public enum PkiSrvLogLevel
    {
        Minimal = 0,
        Terse = 1,
        Error = 2,
        Warning = 3,
        Verbose = 4,
    }
}
