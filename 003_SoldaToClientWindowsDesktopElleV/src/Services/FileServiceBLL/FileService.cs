/*
 * Implements IFileService, which declares no members, so this class has none.
 */
namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services.FileServiceBLL {
    public class FileService : IFileService {
    }
}
