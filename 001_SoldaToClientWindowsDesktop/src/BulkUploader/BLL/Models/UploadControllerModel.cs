namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models
{
    /// <summary>
    /// The overall progress of one bulk upload.
    /// </summary>
    public class UploadControllerModel
    {
        public UploadControllerParameters Parameters { get; set; }
        public int TotalFilesToUpload { get; set; }
        /// <summary>Files finished, whatever their result.</summary>
        public int TotalFilesUploaded { get; set; }
        public int RemainingFilesToUpload => TotalFilesToUpload - TotalFilesUploaded;
        public double Percent => TotalFilesToUpload == 0 ? 0 : 100.0 * TotalFilesUploaded / TotalFilesToUpload;
    }
}
