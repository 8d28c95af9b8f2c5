using System;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileConflictResolverBLL;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadServerApiBLL;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models
{
    /// <summary>
    /// What one FileUploadTask works with: the server, the file, the server's upload rules and the
    /// choice made for a name that already exists.
    /// </summary>
    public class FileUploadTaskModel : IDisposable
    {
        public IFileUploadApi FileUploadApi { get; private set; }
        public FileUploadModel FileUploadModel { get; private set; }
        public ServerConfigurationModel ServerConfiguration { get; private set; }
        public IFileConflictResolver FileConflictResolver { get; private set; }

        public FileUploadTaskModel(IFileUploadApi fileUploadApi, FileUploadModel fileUploadModel, ServerConfigurationModel serverConfiguration, IFileConflictResolver fileConflictResolver)
        {
            FileUploadApi = fileUploadApi;
            FileUploadModel = fileUploadModel;
            ServerConfiguration = serverConfiguration;
            FileConflictResolver = fileConflictResolver;
        }

        /// <summary>Lets go of the file and the shared objects once the task is over.</summary>
        public void Dispose()
        {
            FileUploadApi = null;
            FileUploadModel = null;
            ServerConfiguration = null;
            FileConflictResolver = null;
        }
    }
}
