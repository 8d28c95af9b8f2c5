/*
 * Wraps the server's configuration request in a task for LogInTask. The request runs
 * synchronously, so the returned task is already complete. On failure, a fresh configuration with
 * only IsSuccess false replaces the server's reply, which makes LogInTask try the legacy request.
 */
using AlviZa.LogServiceBLL;
using AlviZa.MwdServerBLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using System.Threading.Tasks;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks
{
    public class GetServerConfigurationTask: BaseTask<Task<MwdServerConfig2>>
    {
        private string _requiredServerVersion = string.Empty;
        private MwdServer _server = null;
        public GetServerConfigurationTask(MwdServer server, string requiredServerVersion)
        {
            _server = server;
             _requiredServerVersion = requiredServerVersion;
        }
        public override Task<MwdServerConfig2> Run()
        {
            var serverConfig = _server.GetServerConfig2(Properties.Settings.Default.UseMyCurrentLogin, false, _server.SupportsOneDriveSharePointShares);
            if (serverConfig.IsSuccess)
            {
                return Task.FromResult(serverConfig);
            }

            return Task.FromResult(new MwdServerConfig2() { IsSuccess = false });
        }
    }
}
