/*
 * Holds one Argument wrapper for each supported command-line setting, with a HasValue flag and a
 * Value. CommandLineArgumentEngine fills the model and LoadMainWindowViewModel reads it.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.Types;

namespace SoldaTo.Client.Windows.Desktop.SoldaToClientBLL.CommandLineArgumentEngineBLL.Models
{
    public class CommandLineArgumentModel
    {
        public Argument<bool> QuietMode { get; set; } = new Argument<bool>();
        public Argument<bool> RememberMe { get; set; } = new Argument<bool>();
        public Argument<string> ServerUrl { get; set; } = new Argument<string>();
        public Argument<bool> MapOnStartUp { get; set; } = new Argument<bool>();
        public Argument<string> Username { get; set; } = new Argument<string>();
        public Argument<bool> UseMyCurrentLogin { get; set; } = new Argument<bool>();
        public Argument<string> DriveLetter { get; set; } = new Argument<string>();
        public Argument<bool> ShowRecentFilesAndFolders { get; set; } = new Argument<bool>();
        public Argument<bool> ShowExplorer { get; set; } = new Argument<bool>();
        public Argument<bool> OpenOfficeFiles { get; set; } = new Argument<bool>();

        /// <summary>
        /// True when any of the ten arguments has a value. LoadMainWindowViewModel uses it to
        /// choose the command-line path, which skips the first-run installation settings entirely.
        /// </summary>
        public bool HasAnyParameterSet()
        {
            return QuietMode.HasValue
                || RememberMe.HasValue
                || ServerUrl.HasValue
                || MapOnStartUp.HasValue
                || Username.HasValue
                || UseMyCurrentLogin.HasValue
                || DriveLetter.HasValue
                || ShowRecentFilesAndFolders.HasValue
                || ShowExplorer.HasValue
                || OpenOfficeFiles.HasValue;
        }
    }
}
