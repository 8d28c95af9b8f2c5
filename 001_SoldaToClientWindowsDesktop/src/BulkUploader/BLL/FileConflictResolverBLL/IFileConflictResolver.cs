using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileConflictResolverBLL
{
    /// <summary>
    /// What to do when the file's name already exists on the server ("If the file already exists"
    /// in the upload dialog). True: upload to the model's (possibly changed) ServerFilePath.
    /// </summary>
    public interface IFileConflictResolver
    {
        bool ResolveConflict(FileUploadModel fileUploadModel);
    }
}
