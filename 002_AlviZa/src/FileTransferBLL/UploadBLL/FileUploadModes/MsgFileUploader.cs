using System;
using System.Threading.Tasks;

namespace AlviZa.FileTransferBLL.UploadBLL.FileUploadModes
{
    /// <summary>
    /// For .msg files and whole-file uploads: each write goes to the server in one call, in the
    /// order it came, so the file's many small rewrites land as written.
    /// </summary>
    public class MsgFileUploader : FileUploader
    {
        public MsgFileUploader(FileUploadModel fileUploadModel, Action<string> log,
            Action<FileUploadModel, byte[], long, int> writeFileFunc, Action<string, long> setFileSizeFunc,
            Action<string, string> copyFileFunc, Func<FileUploadModel, Task<DateTime>> uploadFileFunc,
            bool allowQueueUpload)
            : base(fileUploadModel, log, writeFileFunc, setFileSizeFunc, uploadFileFunc, allowQueueUpload)
        {
        }

        protected override long CallSize(long length) => length;
    }
}
