/*
 * Renames a colliding upload instead of replacing the server file. ResolveConflict leaves the
 * model alone when the server path is free. Otherwise it cuts the local file's name and extension
 * off the end of the server path to get the folder, then asks the server about name (1).ext, name
 * (2).ext and so on until one is free. It writes that name into both the server path and the
 * relative path, and it always returns true, so the upload goes ahead.
 */
using System.IO;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadServerApiBLL;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileConflictResolverBLL
{
    /// <summary>
    /// A file whose name exists on the server is uploaded under the first free name "name (n).ext"
    /// beside it; the server's file stays.
    /// </summary>
    public class KeepBothFileConflictResolver : IFileConflictResolver
    {
        private readonly IFileUploadApi _fileUploadApi;

        public KeepBothFileConflictResolver(IFileUploadApi fileUploadApi)
        {
            _fileUploadApi = fileUploadApi;
        }

        public bool ResolveConflict(FileUploadModel fileUploadModel)
        {
            string serverFilePath = fileUploadModel.ServerFilePath;
            if (!_fileUploadApi.FileExists(serverFilePath))
            {
                return true;
            }
            string name = Path.GetFileNameWithoutExtension(fileUploadModel.LocalFilePath);
            string extension = Path.GetExtension(fileUploadModel.LocalFilePath);
            // Assumes the server path ends with the local file's name: /docs/report.pdf for a
            // local report.pdf gives the folder /docs/.
            string folder = serverFilePath.Substring(0, serverFilePath.Length - (name + extension).Length);
            string newName;
            int i = 1;
            // One server lookup per candidate; the first try is always (1).
            do
            {
                newName = $"{name} ({i++}){extension}";
            }
            while (_fileUploadApi.FileExists(folder + newName));

            fileUploadModel.ServerFilePath = folder + newName;
            string relativeFilePath = fileUploadModel.RelativeFilePath;
            // The relative path must end with the same name; its folder part is kept.
            fileUploadModel.RelativeFilePath = relativeFilePath.Substring(0, relativeFilePath.Length - (name + extension).Length) + newName;
            return true;
        }
    }
}
