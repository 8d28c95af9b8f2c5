/*
 * Writes each trace message as one line prefixed by a millisecond local timestamp, adds the event
 * type name only for critical and error events, and flushes after every line.
 */
using System;
using System.Diagnostics;

namespace AlviZa.LogServiceBLL
{
    public class SingleLineTextWriterTraceListener : TextWriterTraceListener
    {
        public SingleLineTextWriterTraceListener(string fileName, string listenerName) : base(fileName, listenerName)
        {
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            // The filter is checked here because this override writes directly; a rejected event
            // writes nothing.
            if (Filter != null && !Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null)) return;
            if (eventType.HasFlag(TraceEventType.Critical) || eventType.HasFlag(TraceEventType.Error))
            {
                WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + eventType.ToString() + " " + message);
            }
            else
            {
                WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message);
            }
            
            Flush();
        }
    }
}
