/*
 * Schedules one forced kill of Explorer after a delay, which Cancel can call off before the delay
 * ends. Start and Cancel each act only when their predicate returns true.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace NamespaceExtensionInstaller
{
    internal class RestartExplorerTimer
    {
        private TimeSpan _timeSpan;
        private bool _isStarted;
        private CancellationTokenSource _cancellationTokenSource;
        
        public RestartExplorerTimer(TimeSpan timeSpan)
        {
            _timeSpan = timeSpan;
            _isStarted = false;
            _cancellationTokenSource = new CancellationTokenSource();
        }

        public void Cancel(Func<bool> predicate)
        {
            if (predicate())
            {
                _cancellationTokenSource.Cancel();
            }
        }

        internal void Start(Func<bool> predicate)
        {
            // _isStarted is never reset, so a timer starts at most once and later Start calls do
            // nothing.
            if (predicate() && !_isStarted)
            {
                _isStarted = true;
                Task.Run(() =>
                {
                    Thread.Sleep(_timeSpan);
                    // Cancellation is checked only after the full delay has passed. A cancel that
                    // arrives after this check does not stop the kill.
                    if (_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        return;
                    }
                    try
                    {
                        using (var p = new Process())
                        {
                            // taskkill /F /IM force-terminates processes by the image name
                            // explorer.exe. An exception from launching cmd is printed, not
                            // rethrown.
                            p.ExecuteCommand("cmd.exe", "/C taskkill /F /IM explorer.exe");
                        }
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(exception.Message);
                    }
                }, _cancellationTokenSource.Token);
            }
        }
    }
}
