/*
 * Declares a method that takes a directory's item list with CBFSConnect enumeration event args and
 * returns a list of items.
 */
using AlviZa.VirtualDriveBLL.Types;
using System.Collections.Generic;
using callback.CBFSConnect;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks.EnumerateDirectory
{
    public interface IEnumerateFolder
    {
        List<VirtualFileSystemInfo> EnumerateDirectoryContent(List<VirtualFileSystemInfo> fileSystemInfos, CBFSEnumerateDirectoryEventArgs e);
    }
}
