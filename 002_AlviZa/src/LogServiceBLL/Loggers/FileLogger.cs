/*
 * Sends messages to Trace as information events for registered listeners.
 */
using System.Diagnostics;

namespace AlviZa.LogServiceBLL.Loggers
{
    public class FileLogger : ILogService
    {
        public void TraceInformation(string message)
        {
            Trace.TraceInformation(message);
        }
    }
}
