/*
 * Filter used when no allowed shares are configured. It leaves every directory listing exactly as
 * passed in.
 */
using System.Collections.Generic;
using AlviZa.VirtualDriveBLL.Types;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.DirectoryEnumerationFilter
{
    public class NoDirectoryEnumerationFilter : IDirectoryEnumerationFilter
    {
        public void Filter(string directoryPath, IList<VirtualFileSystemInfo> list)
        {
            ;
        }
    }
}
