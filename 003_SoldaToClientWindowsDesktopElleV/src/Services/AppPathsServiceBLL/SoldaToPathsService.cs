using System.IO;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services.AppPathsServiceBLL {
    /// <summary>
    /// Where the installed desktop client and its files are.
    /// </summary>
    public class SoldaToPathsService : IAppPathsService {
        private static readonly string ClientFolder = Path.Combine(
            OS.WindowsAPI.Windows.GetProgramFilesDirectory(), "Dalradex", "SoldaTo-Client-Windows", "SoldaTo.Client.Windows.Desktop");

        /// <summary>
        /// Settings the installer leaves for the client, beside the client's executable.
        /// </summary>
        public string InstallationUserSettingsFilePath => Path.Combine(ClientFolder, "installation_settings.bin");

        public string MwdClientExeFileName => "MappedDrive.Client.Windows.Desktop.exe";

        public string MwdClientExeFilePath => Path.Combine(ClientFolder, MwdClientExeFileName);
    }
}
