/*
 * Groups the remote file, directory and admin-utility services behind one interface.
 */
using AlviZa.RemoteFileSystemServiceBLL.Services;

namespace AlviZa.RemoteFileSystemServiceBLL
{
    public interface IRemoteFileSystemService
    {
        IRemoteFileService FileService { get; }
        IRemoteDirectoryService DirectoryService { get; }

        IRemoteAdminUtilsService AdminUtilsService { get; }
    }
}
