namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL.Enums
{
    /// <summary>How the upload of one file ended.</summary>
    public enum FileUploadTaskResult
    {
        Success,
        Error,
        Skipped,
        Canceled
    }
}
