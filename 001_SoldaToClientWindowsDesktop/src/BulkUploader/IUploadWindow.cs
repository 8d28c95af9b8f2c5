using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader
{
    /// <summary>
    /// The part of the upload window that UploadFinishedController tells about a failed file.
    /// </summary>
    public interface IUploadWindow
    {
        void SetErrorFileUploadControl(FileUploadModel fileUploadModel, string errorMessage, string displayMessage);
    }

    public partial class UploadWindow : IUploadWindow
    {
    }
}
