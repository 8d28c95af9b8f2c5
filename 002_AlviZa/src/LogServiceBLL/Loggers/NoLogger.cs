namespace AlviZa.LogServiceBLL.Loggers
{
    /// <summary>
    /// What it sounds like
    /// </summary>
    public class NoLogger : ILogService
    {
        /// <summary>
        /// Discards messages so callers can disable logging without null checks.
        /// </summary>
        public void TraceInformation(string message)
        {
            // no logging!
        }
    }
}
