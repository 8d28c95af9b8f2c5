/*
 * Checks that Log.LogException writes the exception's message and source to Trace, by adding a
 * TextWriterTraceListener only around the call.
 */
using System;
using System.Diagnostics;
using System.IO;
using SoldaToConfiguration.BLL;
using Xunit;

namespace SoldaTo.Tests.Configuration
{
    public class LogTests
    {
        [Fact]
        public void LogException_WritesOneTraceErrorLineWithMessageAndSource()
        {
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            try
            {
                try { throw new InvalidOperationException("install failed"); }
                catch (Exception ex) { Log.LogException(ex); }
            }
            finally
            {
                // Removed in finally so the shared Trace.Listeners collection does not keep
                // writing into this writer.
                Trace.Listeners.Remove(listener);
            }

            string text = writer.ToString();
            Assert.Contains("Message: install failed", text);
            // The exception is thrown inside this test assembly, so its Source is the assembly's
            // name.
            Assert.Contains("Source: Configuration.Tests", text);
        }
    }
}
