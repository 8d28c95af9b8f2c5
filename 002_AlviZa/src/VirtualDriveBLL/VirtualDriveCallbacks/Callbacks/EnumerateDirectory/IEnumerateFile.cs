/*
 * Declares handling of one VirtualFileSystemInfo item during a directory enumeration, given its
 * DirectoryEnumerationContext and CBFSConnect event args.
 */
using AlviZa.VirtualDriveBLL.Contexts;
using AlviZa.VirtualDriveBLL.Types;
using callback.CBFSConnect;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks.EnumerateDirectory
{
    public interface IEnumerateFile
    {
        void EnumerateFile(DirectoryEnumerationContext context, VirtualFileSystemInfo virtualFileSystemInfo, CBFSEnumerateDirectoryEventArgs e);
    }
}
