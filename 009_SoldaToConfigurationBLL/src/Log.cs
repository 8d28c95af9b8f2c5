/*
 * Writes an exception's message, source and stack trace as one trace error, then flushes every
 * trace listener.
 */
using System;
using System.Diagnostics;

namespace SoldaToConfiguration.BLL
{
    public class Log
    {
        public static void LogException(Exception ex)
        {
            Trace.TraceError($"Message: {ex.Message}, Source: {ex.Source}, StackTrace: {ex.StackTrace}");
            Trace.Flush();
        }
    }
}
