using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL.Enums;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL.EventArgs
{
    /// <summary>The end of one try to upload a file.</summary>
    public class FileUploadTaskFinishedEventArgs : System.EventArgs
    {
        public string ErrorMessage { get; set; }
        public FileUploadModel FileUploadModel { get; set; }
        public FileUploadTaskResult FileUploadTaskResult { get; set; }
        /// <summary>The error may pass when the file is tried again.</summary>
        public bool TryReupload { get; set; }
        /// <summary>No other file can be uploaded either (the session ended).</summary>
        public bool CancelAllUploads { get; set; }
    }
}
