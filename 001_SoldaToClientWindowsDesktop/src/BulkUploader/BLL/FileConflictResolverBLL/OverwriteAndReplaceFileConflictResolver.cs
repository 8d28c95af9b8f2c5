/*
 * Lets every upload replace a server file of the same name: ResolveConflict returns true without
 * asking the server whether the file exists.
 */
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadServerApiBLL;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileConflictResolverBLL
{
    /// <summary>The upload writes over a file of the same name.</summary>
    public class OverwriteAndReplaceFileConflictResolver : IFileConflictResolver
    {
        public OverwriteAndReplaceFileConflictResolver(IFileUploadApi fileUploadApi)
        {
        }

        public bool ResolveConflict(FileUploadModel fileUploadModel) => true;
    }
}
