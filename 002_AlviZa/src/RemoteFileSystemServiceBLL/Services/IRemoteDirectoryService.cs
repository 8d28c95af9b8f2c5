/*
 * Declares directory operations on the remote file system, from creating, deleting and moving
 * folders to listing contents as VirtualFileSystemInfo items and reading volume size for a root
 * path.
 */
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.WindowsApi.Types;
using System.Collections.Generic;

namespace AlviZa.RemoteFileSystemServiceBLL.Services
{
    public interface IRemoteDirectoryService
    {
        bool CreateDirectory(string path);

        void DeleteDirectory(string path);

        void MoveDirectory(string oldPath, string newPath);

        List<VirtualFileSystemInfo> GetFileSystemInfos(string path);

        DiskSpace GetVolumeSize(string rootPath);

        VirtualFileSystemInfo GetDirectoryInfo(string path);
    }
}
