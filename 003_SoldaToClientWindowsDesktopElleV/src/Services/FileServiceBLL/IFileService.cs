/*
 * Declares no members; FileService implements it.
 */
namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services.FileServiceBLL {
    public interface IFileService {
    }
}
