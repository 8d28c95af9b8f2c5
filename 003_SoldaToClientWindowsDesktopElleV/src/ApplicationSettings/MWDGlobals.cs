using System.IO;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings {
    /// <summary>
    /// Folders shared by the installer and the client, under the client's installation folder.
    /// </summary>
    public static class MWDGlobals {
        private static readonly string ClientFolder = Path.Combine(
            OS.WindowsAPI.Windows.GetProgramFilesDirectory(), "Dalradex", "SoldaTo-Client-Windows");

        /// <summary>
        /// Cache folder of the server's login logo (logoImage.png).
        /// </summary>
        public static string SoldaToLogo => Path.Combine(ClientFolder, "Logo");

        /// <summary>
        /// Folder of the client's daily log files.
        /// </summary>
        public static string SoldaToClientLogs => Path.Combine(ClientFolder, "Logs");
    }
}
