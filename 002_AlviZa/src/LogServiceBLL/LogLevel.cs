namespace AlviZa.LogServiceBLL
{
    /// <summary>
    /// The log levels by name; the numbers are those of Log.Init and SetLogLevel (TraceLevel, so
    /// DEBUG is Verbose, the level of the client's /l switch).
    /// </summary>
    public enum LogLevel
    {
        DEBUG = 4
    }
}
