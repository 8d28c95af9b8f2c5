/*
 * Writes uninstall messages to System.Diagnostics.Trace and flushes after each one, so entries
 * reach the listeners even if the process ends right after. Exc(Exception) formats the exception
 * and up to two levels of inner exceptions, writing each as its own error entry through
 * Exc(string). Msg writes informational entries the same way.
 */
namespace SoldaTo.Uninstall.BLL
{
    using System;
    using System.Diagnostics;

    public class Log
    {
        public static void Exc(Exception ex)
        {
            Exc(string.Format("Error - Message: {0}, Source: {1}, StackTrace: {2}", ex.Message, ex.Source, ex.StackTrace));

            // Only two inner levels are followed; a third nested exception is not written.
            if (ex.InnerException != null)
            {
                Exc(string.Format("Error - Message: {0}, Source: {1}, StackTrace: {2}"
                    , ex.InnerException.Message
                    , ex.InnerException.Source
                    , ex.InnerException.StackTrace));
                if (ex.InnerException.InnerException != null)
                {
                    Exc(string.Format("Error - Message: {0}, Source: {1}, StackTrace: {2}"
                        , ex.InnerException.InnerException.Message
                        , ex.InnerException.InnerException.Source
                        , ex.InnerException.InnerException.StackTrace));
                }
            }
        }

        public static void Exc(string Message)
        {
            Trace.TraceError(Message);
            Trace.Flush();
        }

        public static void Msg(string Message)
        {
            Trace.TraceInformation(Message);
            Trace.Flush();
        }
    }
}
