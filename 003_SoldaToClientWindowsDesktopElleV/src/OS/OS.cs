namespace SoldaTo.Client.Windows.Desktop.ElleVio.OS {
    /// <summary>
    /// Folders of the operating system.
    /// </summary>
    public class OS {
        /// <summary>
        /// The 32-bit Program Files folder.
        /// </summary>
        public string PathProgramFilesx86() {
            return WindowsAPI.Windows.GetProgramFilesDirectory();
        }
    }
}
