/*
 * Names the paths the client needs: the installer settings file and the client executable.
 */
namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services.AppPathsServiceBLL {
    public interface IAppPathsService {
        string InstallationUserSettingsFilePath { get; }
        string MwdClientExeFileName { get; }
        string MwdClientExeFilePath { get; }
    }
}
