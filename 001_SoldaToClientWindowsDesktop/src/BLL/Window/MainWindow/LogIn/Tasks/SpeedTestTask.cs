/*
 * Runs the server speed test on a pool thread and returns its value, but only for servers newer
 * than 6.0.2.33. Older servers and any error give 0, which is the default for double, and errors
 * are logged.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using AlviZa.LogServiceBLL;
using AlviZa.MwdServerBLL;
using System;
using System.Threading.Tasks;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks
{
    public class SpeedTestTask : BaseTask<Task<double>>
    {
        private readonly MwdServer _mwdServer;

        public SpeedTestTask(MwdServer mwdServer)
        {
            _mwdServer = mwdServer;
        }

        public override async Task<double> Run()
        {
            try
            {
                double result = default;
                if (new Version(_mwdServer.ServerVersion) > new Version("6.0.2.33"))
                {
                    // ConfigureAwait(false) lets the rest of the method continue on a pool thread
                    // instead of the caller's context.
                    result = await Task.Run(() => _mwdServer.SpeedTest()).ConfigureAwait(false);
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.LogException("SpeedTestTask, Error: ");
                Log.LogException(ex, "");
                return default;
            }
        }
    }
}
