using System.Collections.Generic;
using System.Linq;
using AlviZa.VirtualDriveBLL;
using SoldaTo.Client.Windows.Desktop.BLL;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadServerApiBLL;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader
{
    public partial class MainUploadWindow
    {
        /// <summary>
        /// The Explorer command "Bulk Upload": the upload dialog with the clicked file or folder as
        /// the local path and the first mounted drive's share as the server folder (empty for a
        /// drive of stacked shares: the user picks one with Browse).
        /// </summary>
        public static MainUploadWindow Open(MwdServer server, IApplicationController applicationController, IEnumerable<VirtualDriveMountingPoint> mountedDrives, string clickedPath)
        {
            var window = new MainUploadWindow(new MwdServerFileUploadApi(server), server.GetServerConfig2(server.UseMyCurrentLogin), applicationController,
                mountedDrives.Select(d => d.ShareName).FirstOrDefault() ?? string.Empty,
                Properties.Settings.Default.UploadBufferSize, Properties.Settings.Default.DownloadThreadCount, Properties.Settings.Default.UseCustomLoginProvider);
            window.AddLocalPath(clickedPath);
            window.Show();
            window.Activate();
            return window;
        }
    }
}
