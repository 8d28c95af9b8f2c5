namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL.Enums
{
    /// <summary>
    /// Why an upload stopped: None and ProviderIsUnauthorized end every upload (the session or the
    /// storage sign-in is gone), GeneralException is tried again, FileSkipped is no error.
    /// </summary>
    public enum FileUploadTaskExceptionEnum
    {
        None,
        GeneralException,
        ProviderIsUnauthorized,
        FileSkipped
    }
}
