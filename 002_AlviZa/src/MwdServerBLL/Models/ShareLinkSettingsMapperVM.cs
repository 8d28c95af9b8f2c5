using System;

namespace SoldaTo.Client.Windows.Desktop.Models.ShareLinkMapperVM
{
    /// <summary>
    /// The public share link of a file, if it has one, and when it expires.
    /// </summary>
    public class ShareLinkSettingsMapperVM
    {
        public bool IsShared { get; set; }
        public string Link { get; set; }
        public DateTime? ExpiresOnUtc { get; set; }
    }
}
