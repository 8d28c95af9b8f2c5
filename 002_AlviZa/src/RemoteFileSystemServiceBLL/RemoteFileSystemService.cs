using AlviZa.RemoteFileSystemServiceBLL.Services;
using AlviZa.SoldaToServerBLL;

namespace AlviZa.RemoteFileSystemServiceBLL
{
    /// <summary>
    /// The remote file system of one drive, over the server API. The drive's callbacks pass drive
    /// paths ("\dir\file"); the server takes them under the drive's root on the server
    /// ("dav/Share/dir/file").
    /// </summary>
    public class RemoteFileSystemService : IRemoteFileSystemService
    {
        public IRemoteFileService FileService { get; }
        public IRemoteDirectoryService DirectoryService { get; }
        public IRemoteAdminUtilsService AdminUtilsService { get; }

        public RemoteFileSystemService(Api api, string serverRootPath)
        {
            FileService = new RemoteFileService(api.File, serverRootPath);
            DirectoryService = new RemoteDirectoryService(api.Directory, serverRootPath);
            AdminUtilsService = new RemoteAdminUtilsService(api.AdminUtils);
        }

        /// <summary>"dav/Share" and "\dir\file" give "dav/Share/dir/file"; the drive root "\" gives "dav/Share".</summary>
        internal static string ToServerPath(string serverRootPath, string path)
        {
            string relative = (path ?? string.Empty).Replace('\\', '/').Trim('/');
            string root = (serverRootPath ?? string.Empty).Replace('\\', '/').Trim('/');
            return relative.Length == 0 ? root : root.Length == 0 ? relative : root + "/" + relative;
        }
    }
}
