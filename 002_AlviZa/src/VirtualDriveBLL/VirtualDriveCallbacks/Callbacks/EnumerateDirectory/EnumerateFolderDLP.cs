/*
 * Adjusts the root listing of the virtual drive so that shares which forbid downloads show up as
 * DLP folders. With no stacked shares, it appends one DLP folder named after the configured share.
 * With stacked shares, it swaps each root entry whose name matches a share that has downloads
 * disabled. Any other directory comes back untouched, and the incoming list is changed in place
 * and returned.
 */
using System.Collections.Generic;
using System.Linq;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService;
using callback.CBFSConnect;
using AlviZa.SoldaToServerBLL.DTO;
using System.Net;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks.EnumerateDirectory
{
    public class EnumerateFolderDLP : BaseAction, IEnumerateFolder
    {

        public EnumerateFolderDLP(VirtualDriveConfiguration virtualDriveConfiguration, VirtualDriveService virtualDriveService) : base(virtualDriveConfiguration, virtualDriveService)
        {
        }

        public List<VirtualFileSystemInfo> EnumerateDirectoryContent(List<VirtualFileSystemInfo> fileSystemInfos, CBFSEnumerateDirectoryEventArgs e)
        {
            if (VirtualDriveService.Services.IoService.PathService.IsRoot(e.DirectoryName))
            {
                //If account config is not stacked
                if (VirtualDriveConfiguration.StackedShares == null)
                {
                    fileSystemInfos.Add(VirtualFileSystemInfo.CreateDLPFolder(VirtualDriveConfiguration.ShareName));
                }
                else
                {
                    for (int i = 0; i < fileSystemInfos.Count; i++)
                    {
                        // Share names are URL-decoded before the case-insensitive match, so a
                        // share stored as "My%20Docs" matches an entry named "my docs". Entries
                        // with no matching share, or whose share allows downloads, keep their
                        // original object.
                        var check = VirtualDriveConfiguration.StackedShares.FirstOrDefault(x => fileSystemInfos[i] != null && WebUtility.UrlDecode(x.ShareName).Equals(fileSystemInfos[i].Name, System.StringComparison.OrdinalIgnoreCase));
                        if (check != null && !check.DownloadEnabled)
                        {
                            fileSystemInfos[i] = VirtualFileSystemInfo.CreateDLPFolder(fileSystemInfos[i].Name);
                        }
                    }
                }
            }

            return fileSystemInfos;
        }
    }
}
