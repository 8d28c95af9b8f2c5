/*
 * Creates the MwdServer connection object from the address the user entered, cut down to scheme,
 * host and port. The port is written only when it is not the scheme's default: an https address on
 * port 8443 with a path keeps ":8443" but loses the path, while one on port 443 keeps only scheme
 * and host. An address that is not an absolute URI makes the Uri constructor throw.
 */
using AlviZa.MwdServerBLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks
{
    public class InitializeTask : BaseTask<MwdServer>
    {
        private Cursor _cursor = null;
        private Button _btnLogin = null;
        private string _serverName = string.Empty;
        private string _serverVersion = string.Empty;
        public InitializeTask(string serverName, Cursor cursor, Button btnLogin, string serverVersion)
        {
            _serverName = serverName;
            _serverVersion = serverVersion;
            _cursor = cursor;
            _btnLogin = btnLogin;
        }

        public override MwdServer Run()
        {
            _cursor = System.Windows.Input.Cursors.Wait;
            var url = new Uri(_serverName);
            string serverUrl = string.Empty;
            if (url.IsDefaultPort)
            {
                serverUrl = string.Format("{0}://{1}", url.Scheme, url.Host);
            }
            else
            {
                serverUrl = string.Format("{0}://{1}:{2}", url.Scheme, url.Host, url.Port);
            }
            var server = new MwdServer(serverUrl, Client.Windows.Desktop.Properties.Settings.Default.UseMyCurrentLogin, _serverVersion);
            return server;
        }
    }
}
