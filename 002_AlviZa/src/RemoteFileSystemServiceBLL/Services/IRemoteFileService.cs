/*
 * Declares per-file operations on the remote file system: metadata changes, byte-range reads with
 * a timeout, writes and uploads described by a FileUploadModel, and locking reported through
 * IsLocked2Info. CreateFile and GetFileInfo return VirtualFileSystemInfo, the item type the
 * directory cache stores. Uploads have two asynchronous members, one yielding a bool and one a
 * DateTime.
 */
using AlviZa.FileTransferBLL.UploadBLL;
using AlviZa.VirtualDriveBLL.Types;
using System.Threading.Tasks;

namespace AlviZa.RemoteFileSystemServiceBLL.Services
{
    /// <summary>
    /// Provides means to create/edit/list files/folders etc. in the remote file system
    /// </summary>
    public interface IRemoteFileService
    {
        VirtualFileSystemInfo CreateFile(string path);

        void DeleteFile(string path);

        void CopyFile(string oldPath, string newPath);

        void MoveFile(string oldPath, string newPath);

        void SetFileSize(string path, long size);

        void SetFileAttributes(string path, int attributes);

        /// <summary>
        /// Each of the three times is nullable, so any of them can be passed as null.
        /// </summary>
        void SetFileDateTime(string path, System.DateTime? creationTime, System.DateTime? lastAccessTime, System.DateTime? lastWriteTime);

        byte[] Read(string path, long position, long bytesToRead, System.TimeSpan timeout);

        void Write(FileUploadModel model, byte[] data, long position, int totalBytesToWrite);

        VirtualFileSystemInfo GetFileInfo(string path);

        Task<bool> GetUploadLink(FileUploadModel model);

        Task<System.DateTime> UploadFileAsync(FileUploadModel model);

        IsLocked2Info LockFile(string path, bool coEdit);

        void UnlockFile(string path);

        IsLocked2Info IsFileLocked(string path);

        double GetUploadSpeed();
    }
}
