/*
 * Chains two directory enumeration filters. The list returned by the default enumerator becomes
 * the input of the DLP enumerator, and the DLP result is what the caller gets.
 */
using callback.CBFSConnect;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService;
using System.Collections.Generic;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks.EnumerateDirectory
{
    public class EnumerateFolderCombined : IEnumerateFolder
    {
        private readonly IEnumerateFolder _enumerateFolderDefault;
        private readonly IEnumerateFolder _enumerateFolderDlp;

        public EnumerateFolderCombined(VirtualDriveConfiguration virtualDriveConfiguration, VirtualDriveService virtualDriveService) {
            _enumerateFolderDefault = new EnumerateFolderDefault(virtualDriveConfiguration, virtualDriveService);
            _enumerateFolderDlp = new EnumerateFolderDLP(virtualDriveConfiguration, virtualDriveService);
        }
        public List<VirtualFileSystemInfo> EnumerateDirectoryContent(List<VirtualFileSystemInfo> fileSystemInfos, CBFSEnumerateDirectoryEventArgs e)
        {
            // The order matters: the DLP step sees only what the default step returned, so an
            // entry the default step leaves out never reaches it.
            fileSystemInfos = _enumerateFolderDefault.EnumerateDirectoryContent(fileSystemInfos, e);
            return _enumerateFolderDlp.EnumerateDirectoryContent(fileSystemInfos, e);
        }
    }
}
