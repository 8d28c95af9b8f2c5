/*
 * Pre-check for the get-file-info callback that refuses any path the configuration reports as
 * belonging to a DLP share, so the callback reports such paths as not existing.
 */
using callback.CBFSConnect;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks.GetFileInfo
{
    public class GetFileInfoDlp : IGetFileInfo
    {
        private readonly VirtualDriveConfiguration _virtualDriveConfiguration;
        private readonly VirtualDriveService _virtualDriveService;

        public GetFileInfoDlp(VirtualDriveConfiguration virtualDriveConfiguration, VirtualDriveService virtualDriveService) {
            _virtualDriveService = virtualDriveService;
            _virtualDriveConfiguration = virtualDriveConfiguration;
        }

        public bool CanGetFileInfo(CBFSGetFileInfoEventArgs e) {
            // True lets the callback go on; a DLP-share path yields false.
            return !_virtualDriveConfiguration.IsDlpShare(e.FileName);
        }
    }
}
