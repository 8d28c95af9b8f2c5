using System.Diagnostics;

namespace SoldaTo.Installer.Offline.BLL
{
    /// <summary>
    /// The installer's log: SoldaToConfiguration.BLL.Log (LogException(Exception)) with the
    /// overload for a plain message that the installer also calls.
    /// </summary>
    public class Log : SoldaToConfiguration.BLL.Log
    {
        public static void LogException(string message)
        {
            Trace.TraceError(message);
            Trace.Flush();
        }
    }
}
