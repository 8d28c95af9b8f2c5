/*
 * Pre-check for the get-file-info callback that combines the default and DLP checks: a path passes
 * only if both allow it.
 */
using callback.CBFSConnect;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks.GetFileInfo
{
    public class GetFileInfoDefaultAndDlpCombined : IGetFileInfo
    {
        private readonly IGetFileInfo _getFileInfoDefault;
        private readonly IGetFileInfo _getFileInfoDlp;

        public GetFileInfoDefaultAndDlpCombined(VirtualDriveConfiguration virtualDriveConfiguration, VirtualDriveService virtualDriveService)
        {
            _getFileInfoDefault = new GetFileInfoDefault(virtualDriveConfiguration, virtualDriveService);
            _getFileInfoDlp = new GetFileInfoDlp(virtualDriveConfiguration, virtualDriveService);
        }

        public bool CanGetFileInfo(CBFSGetFileInfoEventArgs e)
        {
            // The && short-circuits, so the DLP check is skipped once the default check has
            // refused the path.
            return _getFileInfoDefault.CanGetFileInfo(e) && _getFileInfoDlp.CanGetFileInfo(e);
        }
    }
}
