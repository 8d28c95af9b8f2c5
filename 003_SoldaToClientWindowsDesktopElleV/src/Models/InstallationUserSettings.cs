/*
 * Each setting is wrapped in Argument and starts as a new instance rather than null. So a setting
 * the installer leaves out is still present, just holding Argument's own default.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.Types;
using System;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Models {
    /// <summary>
    /// Settings the installer leaves for the client's first start; each is optional.
    /// </summary>
    [Serializable]
    public class InstallationUserSettings {
        public Argument<bool> ShowExplorer { get; set; } = new Argument<bool>();
        public Argument<bool> ShowRecentFilesAndFolders { get; set; } = new Argument<bool>();
        public Argument<bool> AddExplorerContextMenu { get; set; } = new Argument<bool>();
        public Argument<bool> MapOnStartup { get; set; } = new Argument<bool>();
        public Argument<string> CacheExpiresIn { get; set; } = new Argument<string>();
        public Argument<string> CacheItemsExpireIn { get; set; } = new Argument<string>();
        public Argument<string> TimeoutRequestsIn { get; set; } = new Argument<string>();
    }
}
