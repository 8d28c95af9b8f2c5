/*
 * Declares a filter taking a directory path and its items as a mutable IList; it returns nothing.
 */
using AlviZa.VirtualDriveBLL.Types;
using System.Collections.Generic;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.DirectoryEnumerationFilter
{
    public interface IDirectoryEnumerationFilter
    {
        void Filter(string directoryPath, IList<VirtualFileSystemInfo> list);
    }
}
