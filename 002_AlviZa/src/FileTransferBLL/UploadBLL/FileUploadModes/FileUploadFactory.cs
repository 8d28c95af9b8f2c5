/*
 * Chooses which uploader handles a file and hands the caller's logging, write, copy, upload and
 * file-size callbacks to it unchanged. A server path ending in .msg, checked case-sensitively, or
 * any file when forceMsgFileUploader is set, goes to MsgFileUploader. Every other file goes to
 * SmartMultiCallUploader, which alone also receives the server version.
 */
using System;
using System.Threading.Tasks;

namespace AlviZa.FileTransferBLL.UploadBLL.FileUploadModes
{
    public class FileUploadFactory
    {
        public static FileUploader Create(
            FileUploadModel fileUploadModel, 
            Version serverVersion, 
            Action<string> log, 
            Action<FileUploadModel, byte[], long, int> writeFileFunc,
            Action<string, string> copyFileFunc,
            Func<FileUploadModel, System.Threading.Tasks.Task<DateTime>> uploadFileFunc,
            Action<string, long> setFileSizeFunc,
            bool forceMsgFileUploader,
            bool allowQueueUpload)
        {
            // Select Upload Cases
            if (forceMsgFileUploader ||  // Use when prompted
                fileUploadModel.ServerFilePath.EndsWith(".msg"))
            {
                return new MsgFileUploader(fileUploadModel, log,
                    writeFileFunc, setFileSizeFunc, copyFileFunc, uploadFileFunc,
                    allowQueueUpload);
            }
            else
            {
                return new SmartMultiCallUploader(fileUploadModel, serverVersion, log,
                    writeFileFunc, setFileSizeFunc, copyFileFunc, uploadFileFunc,
                    allowQueueUpload);
            }
        }
    }
}
