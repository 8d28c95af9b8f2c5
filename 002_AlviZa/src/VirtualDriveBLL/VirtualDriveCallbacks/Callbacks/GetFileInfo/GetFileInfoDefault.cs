/*
 * Decides whether CBFS Connect file-info requests should be served, refusing paths that the path
 * service identifies as Windows OS files.
 */
using callback.CBFSConnect;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks.GetFileInfo
{
    public class GetFileInfoDefault : BaseAction, IGetFileInfo
    {
        public GetFileInfoDefault(VirtualDriveConfiguration virtualDriveConfiguration, VirtualDriveService virtualDriveService) 
            : base(virtualDriveConfiguration, virtualDriveService)
        {
        }

        public bool CanGetFileInfo(CBFSGetFileInfoEventArgs e)
        {
            // Any path not recognised as a Windows OS file is accepted; no other condition is
            // checked.
            var fileIsNotAWindowsOSFile = !VirtualDriveService.Services.IoService.PathService.IsWindowsOSFile(e.FileName);

            return fileIsNotAWindowsOSFile;
        }
    }
}
