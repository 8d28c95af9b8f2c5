/*
 * Forwards the drive's file calls to FileApi, turning drive paths into server paths under the root
 * given at construction. Most members convert a path argument and pass it on. The calls that take
 * a FileUploadModel cannot do that, because the model itself carries the path. So Write and
 * WithServerPath put the server path into model.ServerFilePath for the length of the call and
 * restore the drive path afterwards, even when the call throws. Callers therefore see the drive
 * path in the model both before and after.
 */
using System;
using System.Threading.Tasks;
using AlviZa.FileTransferBLL.UploadBLL;
using AlviZa.SoldaToServerBLL;
using AlviZa.VirtualDriveBLL.Types;

namespace AlviZa.RemoteFileSystemServiceBLL.Services
{
    public class RemoteFileService : IRemoteFileService
    {
        private readonly FileApi _fileApi;
        private readonly string _serverRootPath;

        public RemoteFileService(FileApi fileApi, string serverRootPath)
        {
            _fileApi = fileApi;
            _serverRootPath = serverRootPath;
        }

        private string ServerPath(string path) => RemoteFileSystemService.ToServerPath(_serverRootPath, path);

        public VirtualFileSystemInfo CreateFile(string path) => _fileApi.CreateFile(ServerPath(path));

        public void DeleteFile(string path) => _fileApi.DeleteFile(ServerPath(path));

        public void CopyFile(string oldPath, string newPath) => _fileApi.CopyFile(ServerPath(oldPath), ServerPath(newPath));

        public void MoveFile(string oldPath, string newPath) => _fileApi.MoveFile(ServerPath(oldPath), ServerPath(newPath));

        public void SetFileSize(string path, long size) => _fileApi.SetFileSize(ServerPath(path), size);

        public void SetFileAttributes(string path, int attributes) => _fileApi.SetFileAttributes(ServerPath(path), attributes);

        public void SetFileDateTime(string path, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime) =>
            _fileApi.SetFileDateTime(ServerPath(path), creationTime, lastAccessTime, lastWriteTime);

        public byte[] Read(string path, long position, long bytesToRead, TimeSpan timeout) =>
            _fileApi.ReadFile(ServerPath(path), position, bytesToRead, timeout);

        /// <summary>
        /// The model holds the drive path, which the callbacks use as the cache key; the server API
        /// reads it as the server path. It is switched for the call, one call per model at a time.
        /// </summary>
        public void Write(FileUploadModel model, byte[] data, long position, int totalBytesToWrite)
        {
            lock (model)
            {
                string drivePath = model.ServerFilePath;
                model.ServerFilePath = ServerPath(drivePath);
                try
                {
                    _fileApi.WriteFile(model, data, position, totalBytesToWrite);
                }
                finally
                {
                    // This is in finally so that an exception from WriteFile still leaves the
                    // model holding its drive path.
                    model.ServerFilePath = drivePath;
                }
            }
        }

        public VirtualFileSystemInfo GetFileInfo(string path) => _fileApi.GetFileInfo(ServerPath(path));

        /// <summary>
        /// These two calls are asynchronous, so the swap must last until their task completes
        /// rather than until the call returns; WithServerPath does that.
        /// </summary>
        public Task<bool> GetUploadLink(FileUploadModel model) => WithServerPath(model, () => _fileApi.GetUploadLink(model));

        public Task<DateTime> UploadFileAsync(FileUploadModel model) => WithServerPath(model, () => _fileApi.UploadFileAsync(model));

        public IsLocked2Info LockFile(string path, bool coEdit) => _fileApi.LockFile(ServerPath(path), coEdit);

        public void UnlockFile(string path) => _fileApi.UnlockFile(ServerPath(path));

        public IsLocked2Info IsFileLocked(string path) => _fileApi.IsFileLocked(ServerPath(path));

        public double GetUploadSpeed() => _fileApi.GetUploadSpeed();

        /// <summary>
        /// It awaits the call before restoring. This keeps the server path in the model for the
        /// whole asynchronous request, not just until the call's first await. For example, a model
        /// holding a drive path is converted, uploaded and handed back with the drive path again,
        /// whether the task succeeds or faults.
        /// </summary>
        private async Task<T> WithServerPath<T>(FileUploadModel model, Func<Task<T>> call)
        {
            string drivePath = model.ServerFilePath;
            model.ServerFilePath = ServerPath(drivePath);
            try
            {
                return await call();
            }
            finally
            {
                model.ServerFilePath = drivePath;
            }
        }
    }
}
