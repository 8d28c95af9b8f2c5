/*
 * Maps each directory call that takes a drive path onto DirectoryApi, first turning that path into
 * a server path under the root given at construction through RemoteFileSystemService.ToServerPath.
 * Results from DirectoryApi come back unchanged.
 */
using System.Collections.Generic;
using AlviZa.SoldaToServerBLL;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.WindowsApi.Types;

namespace AlviZa.RemoteFileSystemServiceBLL.Services
{
    public class RemoteDirectoryService : IRemoteDirectoryService
    {
        private readonly DirectoryApi _directoryApi;
        private readonly string _serverRootPath;

        public RemoteDirectoryService(DirectoryApi directoryApi, string serverRootPath)
        {
            _directoryApi = directoryApi;
            _serverRootPath = serverRootPath;
        }

        /// <summary>
        /// Every member that takes a drive path goes through here, so DirectoryApi never sees a
        /// drive path; GetVolumeSize alone skips it.
        /// </summary>
        private string ServerPath(string path) => RemoteFileSystemService.ToServerPath(_serverRootPath, path);

        public bool CreateDirectory(string path) => _directoryApi.CreateDirectory(ServerPath(path));

        public void DeleteDirectory(string path) => _directoryApi.DeleteDirectory(ServerPath(path));

        /// <summary>
        /// Both ends are mapped under the same root.
        /// </summary>
        public void MoveDirectory(string oldPath, string newPath) => _directoryApi.MoveDirectory(ServerPath(oldPath), ServerPath(newPath));

        public List<VirtualFileSystemInfo> GetFileSystemInfos(string path) => _directoryApi.GetChildren(ServerPath(path));

        /// <summary>rootPath is the share's RootDrive as the server named it, passed on unchanged.</summary>
        public DiskSpace GetVolumeSize(string rootPath) => _directoryApi.GetVolumeSize(rootPath);

        public VirtualFileSystemInfo GetDirectoryInfo(string path) => _directoryApi.GetDirectoryInfo(ServerPath(path));
    }
}
