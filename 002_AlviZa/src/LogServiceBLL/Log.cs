/*
 * Static logging front end over System.Diagnostics.Trace: Init adds a single-line file listener to
 * the global trace listeners and filters it by an integer level. Exception text gathers up to
 * three levels of exceptions, then has local paths and stack frame parameters cut by
 * StripFileInfo. Init must run before SetLogLevel.
 */
using System;
using System.Diagnostics;

namespace AlviZa.LogServiceBLL
{
    public static class Log
    {
        private static SingleLineTextWriterTraceListener _textWriterTraceListener;
        private static int _logLevel;

        public static void LogException(string error)
        {
            Trace.TraceError(error);
        }

        /// <summary>
        /// Masks the first sessionId value, found case-insensitively and ending at the next '&amp;'
        /// or the string end. Longer values keep four characters: "x?sessionId=abcdef12&amp;y=1"
        /// becomes "x?sessionId=abcd****&amp;y=1"; values of four characters or fewer are fully
        /// masked.
        /// </summary>
        public static string ConcealSession(string request)
        {
            const string tag = "sessionId=";
            var taglen = tag.Length;
            var sidi = request.IndexOf(tag, StringComparison.OrdinalIgnoreCase);

            if (sidi >= 0)
            {
                sidi += taglen;
                var eoi = request.IndexOf('&', sidi);
                if (eoi < 0)
                    eoi = request.Length;
                if (eoi - sidi > 4)
                    sidi += 4;
                request = request.Substring(0, sidi) + new string('*', eoi - sidi) + request.Substring(eoi);
            }

            return request;
        }

        public static string StripFileInfo(string message)
        {
            var osi = 0;
            int sipi;
            // Each "C:\" start is cut up to and including the folder after the first marker, in
            // the listed order, found after it, so "C:\a\M\b\x.cs" with marker \M\ leaves
            // "b\x.cs"; the loop stops when no marker follows.
            while ((osi = message.IndexOf("C:\\", osi, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                var spi = message.IndexOf("\\DalraDex.WebClient\\", osi);
                if (spi < 0)
                    spi = message.IndexOf("\\Dalradex\\", osi);
                if (spi < 0)
                    spi = message.IndexOf("\\CBFSDAV", osi);
                if (spi < 0)
                    spi = message.IndexOf("\\DalraDexFileShareSystem", osi);
                if (spi < 0)
                    spi = message.IndexOf("\\AlviZa\\", osi);
                if (spi < 0)
                    spi = message.IndexOf("\\WindowsDrive\\", osi);
                if (spi < 0)
                    break;
                var spi2 = message.IndexOf("C:\\", osi + 3, StringComparison.OrdinalIgnoreCase);
                // A later drive start before the marker belongs to a different path, so this one
                // is skipped.
                if (spi2 >= 0 && spi2 < spi)
                    osi += 3;
                else
                {
                    var spbi = message.IndexOf('\\', spi + 1);
                    if (spbi < 0)
                        break;
                    var ssi = message.IndexOf(' ', osi);
                    // A space before the cut point leaves this occurrence in place.
                    if (ssi > 0 && ssi < spbi)
                        osi += 3;
                    else
                        message = message.Remove(osi, spbi + 1 - osi);
                }
            }

            sipi = 0;
            // Empties each pair of stack frame parentheses before ") in ", so "at A.B(String s) in
            // x.cs" becomes "at A.B() in x.cs"; the same "(" is then found again, now empty, which
            // moves the index on.
            while ((sipi = message.IndexOf("(", sipi)) >= 0)
            {
                var epi = message.IndexOf(") in ", sipi);
                if (epi < 0)
                    break;
                if (sipi + 1 == epi)
                    ++sipi;
                else
                {
                    var eli = message.IndexOf('\n', sipi);
                    // A line break before ") in " means the match spans lines, so the parentheses
                    // stay.
                    if (eli > 0 && eli < epi)
                        ++sipi;
                    else
                        message = message.Remove(sipi + 1, epi - sipi - 1);
                }
            }
            return message;
        }


        /// <summary>
        /// Starts with the inner message when present, adds the second-level inner message, then
        /// stack traces from innermost to outermost.
        /// </summary>
        public static string ExceptionToString(Exception ex)
        {
            var message = ex.InnerException?.Message != null ? ex.InnerException.Message : ex.Message;

            if (ex.InnerException?.InnerException?.Message != null)
                message += " " + ex.InnerException.InnerException.Message;
            if (ex.InnerException?.InnerException?.StackTrace != null)
                message += Environment.NewLine + ex.InnerException.InnerException.StackTrace;
            if (ex.InnerException?.StackTrace != null)
                message += Environment.NewLine + ex.InnerException?.StackTrace;
            if (ex.StackTrace != null)
                message += Environment.NewLine + ex.StackTrace;

            return StripFileInfo(message);
        }

        public static void LogException(Exception ex, string customMessage = "")
        {
            LogException("Exception: " + customMessage + " " + ExceptionToString(ex));
            }

        public static void LogInformation(string info)
        {
            // Written at warning level, so it still passes a Warning filter.
            Trace.TraceWarning(info);
        }

        public static void LogInformation(string format, params Object[] arg)
        {
            LogInformation(string.Format(format, arg));
        }

        public static void LogError(string info)
        {
            Trace.TraceError(info);
        }

        public static void LogError(string format, params Object[] arg)
        {
            var message = string.Format(format, arg);
            Trace.TraceError("Error - Message: " + message);
        }

        public static void LogWarning(string warn)
        {
            Trace.TraceWarning("Warning - Message: " + warn);
        }

        public static void Init(int logLevel, string logFileName)
        {
            _logLevel = logLevel;
            _textWriterTraceListener = new SingleLineTextWriterTraceListener(logFileName, "myListener");
            _textWriterTraceListener.TraceOutputOptions = TraceOptions.DateTime;
            _textWriterTraceListener.Filter = new EventTypeFilter(LogLevelAsSourceLevel);

            // Added to the global Trace listeners, so Trace calls across the application reach
            // this file.
            Trace.Listeners.Add(_textWriterTraceListener);     
        }

        private static SourceLevels LogLevelAsSourceLevel
        {
            get
            {
                // Values follow TraceLevel: 0 Off, 1 Error, 2 Warning, 3 Info, 4 Verbose; any
                // other number falls back to Error.
                switch ((TraceLevel)_logLevel)
                {
                    case TraceLevel.Verbose:
                        return SourceLevels.All;
                    case TraceLevel.Info:
                        return SourceLevels.Information;
                    case TraceLevel.Warning:
                        return SourceLevels.Warning;
                    case TraceLevel.Error:
                        return SourceLevels.Error;
                    case TraceLevel.Off:
                        return SourceLevels.Off;
                    default:
                        return SourceLevels.Error;
                }
            }
        }

        public static void SetLogLevel(int logLevel)
        {
            _logLevel = logLevel;
            _textWriterTraceListener.Filter = new EventTypeFilter(LogLevelAsSourceLevel);
        }

        public static bool IsDetailed()
        {
            // True for Info (3), Verbose (4) and any larger value.
            return _logLevel > 2;
        }
    }
}
