/*
 * Declares a logger with a single method for informational trace messages.
 */
namespace AlviZa.LogServiceBLL
{
    public interface ILogService
    {
        void TraceInformation(string message);
    }
}
