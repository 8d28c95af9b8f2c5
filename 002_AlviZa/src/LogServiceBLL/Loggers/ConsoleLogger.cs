/*
 * Writes each message as a line to the console.
 */
using System;

namespace AlviZa.LogServiceBLL.Loggers
{
    public class ConsoleLogger : ILogService
    {
        public void TraceInformation(string message)
        {
            Console.WriteLine(message);
        }
    }
}
