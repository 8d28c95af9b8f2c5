using System;
using System.Threading.Tasks;

namespace AlviZa.FileTransferBLL.UploadBLL.FileUploadModes
{
    /// <summary>
    /// The usual uploader: a large write goes to the server in several calls of ChunkSize bytes.
    /// </summary>
    public class SmartMultiCallUploader : FileUploader
    {
        public SmartMultiCallUploader(FileUploadModel fileUploadModel, Version serverVersion, Action<string> log,
            Action<FileUploadModel, byte[], long, int> writeFileFunc, Action<string, long> setFileSizeFunc,
            Action<string, string> copyFileFunc, Func<FileUploadModel, Task<DateTime>> uploadFileFunc,
            bool allowQueueUpload)
            : base(fileUploadModel, log, writeFileFunc, setFileSizeFunc, uploadFileFunc, allowQueueUpload)
        {
        }

        protected override long CallSize(long length) => ChunkSize(FileInfo.FileLen);
    }
}
