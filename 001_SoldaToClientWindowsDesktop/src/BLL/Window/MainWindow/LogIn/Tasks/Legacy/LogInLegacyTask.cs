/*
 * Builds the server configuration for the legacy login path as one MwdServerConfig2. It reads the
 * server configuration, waits for the blocked and allowed file-type lists together, then copies
 * the needed fields into a new result. IsSuccess is set to true whenever the end is reached.
 * Exceptions from any of the calls leave Run.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using AlviZa.MwdServerBLL;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks.Legacy
{
    public class LogInLegacyTask : BaseTask<Task<MwdServerConfig2>>
    {
        private MwdServer _server { get; }
        public LogInLegacyTask(MwdServer server)
        {
            _server = server;
        }

        public override async Task<MwdServerConfig2> Run()
        {
            MwdServerConfig2 result = new MwdServerConfig2();
            // Despite its name, this value is used directly as an object with properties and is
            // not awaited. Only the two list calls below are tasks.
            var getServerConfigTask = _server.GetServerConfig2(Properties.Settings.Default.UseMyCurrentLogin, false, _server.SupportsOneDriveSharePointShares);
            var getBlockedFileTypes = _server.GetBlockedFileTypesList();
            var getAllowedFileTypes = _server.GetAllowedFileTypesList();


            // Both list requests are already running. Waiting for them together means the two
            // .Result reads below return at once without blocking.
            await Task.WhenAll(getBlockedFileTypes, getAllowedFileTypes);

            result.blockedFileTypes = getBlockedFileTypes.Result;
            result.allowedFileTypes = getAllowedFileTypes.Result;

            result.AllowPasswordSaving = getServerConfigTask.AllowPasswordSaving;
            result.MapperClientEnabled = getServerConfigTask.MapperClientEnabled;
            result.MapperClientMinSupportedVersion = getServerConfigTask.MapperClientMinSupportedVersion;
            // The server's MaxFileSizeLimit is stored under a different name,
            // MapDriveClientFileSizeLimit.
            result.MapDriveClientFileSizeLimit = getServerConfigTask.MaxFileSizeLimit;
            result.ServerVersion = getServerConfigTask.ServerVersion;
            result.TwoFactorAutSettings = getServerConfigTask.TwoFactorAutSettings;
            result.SupportsOneDriveSharePointShares = getServerConfigTask.SupportsOneDriveSharePointShares;

            result.IsSuccess = true;
            return result;
        }
    }
}
