using System;

namespace SoldaTo.Client.Windows.Desktop.Models.ShareLinkMapperVM
{
    /// <summary>
    /// The public share link of a file, if it has one, with the settings it was made with.
    /// </summary>
    public class ShareLinkSettingsMapperVM
    {
        public bool IsShared { get; set; }
        public string Link { get; set; }
        public bool AllowUpload { get; set; }
        public bool AllowDownload { get; set; }
        public bool AllowEdit { get; set; }
        public bool HasPassword { get; set; }
        public DateTime? ExpiresOnUtc { get; set; }
        public int MaxDownloads { get; set; }
    }
}
