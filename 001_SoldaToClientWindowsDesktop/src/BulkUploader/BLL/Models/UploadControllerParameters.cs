using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileConflictResolverBLL;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadServerApiBLL;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models
{
    /// <summary>
    /// The settings of one bulk upload, from the upload dialog.
    /// </summary>
    public class UploadControllerParameters
    {
        public int MaxUserControlsOnWindow { get; set; }
        /// <summary>Bytes sent in one write.</summary>
        public int UploadBufferSize { get; set; }
        public int NumberOfUploadThreads { get; set; }
        /// <summary>Files uploaded at the same time.</summary>
        public int MaxNumberOfFileUploads { get; set; }
        /// <summary>Seconds before a failed file is tried again.</summary>
        public int RetryUploadAfter { get; set; }
        public int MaxNumberOfErroredUploadsToKeepOnUI { get; set; }
        public IFileConflictResolver FileConflictResolver { get; set; }
        public IFileUploadApi FileUploadApi { get; set; }
        public ServerConfigurationModel ServerConfiguration { get; set; }
    }
}
