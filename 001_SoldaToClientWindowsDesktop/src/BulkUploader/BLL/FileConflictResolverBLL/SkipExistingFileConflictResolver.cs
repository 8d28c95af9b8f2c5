/*
 * Stops an upload whose server path is already taken, and lets every other upload go ahead after
 * one existence check per file.
 */
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL.Enums;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL.Exceptions;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadServerApiBLL;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileConflictResolverBLL
{
    /// <summary>A file whose name exists on the server is not uploaded; it ends as Skipped.</summary>
    public class SkipExistingFileConflictResolver : IFileConflictResolver
    {
        private readonly IFileUploadApi _fileUploadApi;

        public SkipExistingFileConflictResolver(IFileUploadApi fileUploadApi)
        {
            _fileUploadApi = fileUploadApi;
        }

        public bool ResolveConflict(FileUploadModel fileUploadModel)
        {
            if (_fileUploadApi.FileExists(fileUploadModel.ServerFilePath))
            {
                // A skip is signalled by this exception with FileSkipped, not by returning false;
                // ResolveConflict never returns false.
                throw new FileUploadTaskException($"{fileUploadModel.ServerFilePath} exists on the server", FileUploadTaskExceptionEnum.FileSkipped);
            }
            return true;
        }
    }
}
