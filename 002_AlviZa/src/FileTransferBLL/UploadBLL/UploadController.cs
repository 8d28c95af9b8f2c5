using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using AlviZa.CachingServiceBLL;
using AlviZa.FileTransferBLL.UploadBLL.FileUploadModes;
using AlviZa.IOServiceBLL.Services;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;

namespace AlviZa.FileTransferBLL.UploadBLL
{
    /// <summary>
    /// Keeps one uploader per drive path while the file is being written.
    /// </summary>
    public class UploadController
    {
        /// <summary>An upload with no write for this long is finished by CompleteLongRunningUploads.</summary>
        private static readonly TimeSpan LongRunningUploadIdleTime = TimeSpan.FromMinutes(10);

        private readonly ConcurrentDictionary<string, FileUploader> _uploaders =
            new ConcurrentDictionary<string, FileUploader>(StringComparer.OrdinalIgnoreCase);

        private readonly Action<string> _log;
        private readonly Action<FileUploadModel, byte[], long, int> _writeFile;
        private readonly Action<string, string> _copyFile;
        private readonly Func<FileUploadModel, Task<DateTime>> _uploadFile;
        private readonly Action<string, long> _setFileSize;
        private readonly CachingService _cachingService;
        private readonly bool _allowQueueUpload;

        public UploadController(Action<string> log, Action<FileUploadModel, byte[], long, int> writeFile,
            Action<string, string> copyFile, Func<FileUploadModel, Task<DateTime>> uploadFile,
            Action<string, long> setFileSize, PathService pathService, CachingService cachingService,
            bool allowQueueUpload, VirtualDriveEventDispatcher virtualDriveEventDispatcher)
        {
            _log = log;
            _writeFile = writeFile;
            _copyFile = copyFile;
            _uploadFile = uploadFile;
            _setFileSize = setFileSize;
            _cachingService = cachingService;
            _allowQueueUpload = allowQueueUpload;
        }

        public bool Get(string path, out FileUploader uploader)
        {
            return _uploaders.TryGetValue(path, out uploader);
        }

        public bool Remove(string path, out FileUploader uploader)
        {
            return _uploaders.TryRemove(path, out uploader);
        }

        /// <summary>
        /// The file's uploader, made on its first write. size -1 takes the file's current length;
        /// forceMsgFileUploader sends each write in one call.
        /// </summary>
        public FileUploader GetOrAdd(string path, string localPath, string driveLetter, string fileId,
            Version serverVersion, bool apiWriteFile5, bool forceMsgFileUploader, long size, string providerType,
            bool isStorageApi, bool canCreateUploadSession, bool isNewFile)
        {
            return _uploaders.GetOrAdd(path, _ =>
            {
                VirtualFileSystemInfo info = _cachingService.GetVirtualFileSystemInfo(path);
                var model = new FileUploadModel
                {
                    ServerFilePath = path,
                    LocalFilePath = localPath,
                    DriveLetterPath = driveLetter + path,
                    FileId = fileId,
                    // The cache file may hold only the bytes written so far, so an unknown size is
                    // at least the file's length as last known from the server.
                    FileLen = size >= 0 ? size : Math.Max(new FileInfo(localPath).Length, info?.Length ?? 0),
                    ProviderType = providerType,
                    IsStorageApi = isStorageApi,
                    CanCreateUploadSession = canCreateUploadSession,
                    IsNewFile = isNewFile,
                    IsSMB = info?.IsSMB == true || string.Equals(providerType, "SMB", StringComparison.OrdinalIgnoreCase),
                    IsOneDriveOrSharePoint = info?.IsOneDrive == true || info?.IsSharePoint == true
                };
                return FileUploadFactory.Create(model, serverVersion, _log, apiWriteFile5 ? WriteFromPool : _writeFile,
                    _copyFile, _uploadFile, _setFileSize, forceMsgFileUploader, _allowQueueUpload);
            });
        }

        /// <summary>
        /// The start/write/end protocol hands each buffer back to the shared ArrayPool when the call
        /// ends, so its data must come from that pool.
        /// </summary>
        private void WriteFromPool(FileUploadModel model, byte[] data, long position, int count)
        {
            byte[] rented = ArrayPool<byte>.Shared.Rent(count);
            Buffer.BlockCopy(data, 0, rented, 0, count);
            _writeFile(model, rented, position, count);
        }

        public void RemoveCancelledUploads()
        {
            foreach (var pair in _uploaders)
            {
                if (pair.Value.FileInfo.Cancelled && _uploaders.TryRemove(pair.Key, out FileUploader uploader))
                {
                    uploader.MarkAsDone();
                }
            }
        }

        /// <summary>
        /// Finishes uploads whose file stayed open with no write for LongRunningUploadIdleTime, so the
        /// server gets the file even when the writing program keeps it open.
        /// </summary>
        public void CompleteLongRunningUploads()
        {
            foreach (var pair in _uploaders)
            {
                if (DateTime.UtcNow - pair.Value.LastWriteTimeUtc > LongRunningUploadIdleTime &&
                    _uploaders.TryRemove(pair.Key, out FileUploader uploader))
                {
                    _log?.Invoke($"CompleteLongRunningUploads, FileName: {uploader.FileInfo.DriveLetterPath}");
                    try
                    {
                        uploader.WriteEnd();
                    }
                    catch (Exception ex)
                    {
                        _log?.Invoke($"CompleteLongRunningUploads, FileName: {uploader.FileInfo.DriveLetterPath}, {ex.Message}");
                    }

                    uploader.MarkAsDone();
                }
            }
        }
    }
}
