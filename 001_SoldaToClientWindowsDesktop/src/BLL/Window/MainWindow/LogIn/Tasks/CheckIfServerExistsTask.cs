/*
 * Checks that the server address answers before signing in, returning true only for
 * ServerState.Ok. The probe runs on the thread pool. On any other state it shows an extra box if
 * the certificate was flagged, then one box that tells a bad URL (Error) apart from an unreachable
 * server (any other state), and returns false.
 */
using AlviZa.MwdServerBLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks
{
    public class CheckIfServerExistsTask : BaseTask<Task<bool>>
    {
        private MwdServer _server = null;
        public CheckIfServerExistsTask(MwdServer server)
        {
            _server = server;
        }
        public override async Task<bool> Run()
        {
            var sslCertIssue = false;
            var serverState = await Task.Run(() =>
            {
                // sslCertIssue is set by reference inside the lambda and read after the await.
                return _server.Exists(ref sslCertIssue, 0);
            });
            if (ServerState.Ok == serverState)
                return true;

            if (sslCertIssue)
            {
                MessageBox.Show(string.Format("SSL certificate is invalid or unstrusted.", Array.Empty<object>()), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            if (ServerState.Error == serverState)
            {
                MessageBox.Show(string.Format("Incorrect server URL!", Array.Empty<object>()), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else
            {
                MessageBox.Show("Can’t connect to Server URL\nCheck the address or internet connection", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            return false;

        }
    }
}
