using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using AlviZa.MwdServerBLL;
using AlviZa.SoldaToServerBLL.DTO;

namespace AlviZa.VirtualDriveBLL.Types
{
    /// <summary>
    /// Settings of one mounted drive: its share, the server's configuration and the file rules.
    /// A null list means the rule is off; an empty list is a rule with no entries.
    /// </summary>
    public class VirtualDriveConfiguration
    {
        public string DriveLetter { get; set; }
        public string ShareName { get; set; }
        /// <summary>The share's root on the server, "Provider&lt;mwdsep&gt;path", used for the volume size.</summary>
        public string RootDrive { get; set; }
        public bool SingleDrive { get; set; }
        public bool DisplayShortcuts { get; set; }
        public bool DlpNamespaceExtensionEnabled { get; set; }
        public bool ApiWriteFile5 { get; set; }
        public bool SupportsDirectUploads { get; set; }
        /// <summary>The share is reached through a storage API; stacked shares say it per share.</summary>
        public bool IsStorageApi { get; set; }

        public IEnumerable<string> BlockedFileTypesList { get; set; }
        public IEnumerable<string> AllowedFileTypesList { get; set; }
        // These two are always read as lists.
        public IEnumerable<string> VirtualDriveBlockedFileTypesList { get; set; } = new string[0];
        public IEnumerable<string> OfflineFileTypesList { get; set; } = new string[0];
        public IEnumerable<string> AllowedSharesList { get; set; }

        /// <summary>Bytes; 0 means no limit.</summary>
        public long MaximumAllowedFileSize { get; set; }

        /// <summary>Seconds a cached folder listing is served before the server is asked again.</summary>
        public int RefreshDirectoryCache { get; set; } = 15;
        /// <summary>Seconds a cached file entry is served before the server is asked again.</summary>
        public double RefreshFileCache { get; set; } = 0.15;
        public int UploadBufferSize { get; set; } = 1 << 20;
        public int DownloadBufferSize { get; set; } = 1 << 20;
        public int FileTransferNumberOfThreads { get; set; } = 2;

        /// <summary>The shares shown as folders at the drive's root; null for a drive of one share.</summary>
        public StackedShare[] StackedShares { get; set; }

        public MwdServerConfig2 ServerConfig { get; set; }

        /// <summary>True when the path lies in a stacked share whose downloads are disabled.</summary>
        public bool IsDlpShare(string path)
        {
            return GetStackedShare(path)?.DownloadEnabled == false;
        }

        public bool IsPathStorageApi(string path)
        {
            return StackedShares == null ? IsStorageApi : GetStackedShare(path)?.IsStorageApi == true;
        }

        /// <summary>The stacked share named by the first part of a drive path, "\Share\dir\file".</summary>
        private StackedShare GetStackedShare(string path)
        {
            string share = (path ?? string.Empty).TrimStart('\\').Split('\\')[0];
            return StackedShares?.FirstOrDefault(s =>
                string.Equals(WebUtility.UrlDecode(s.ShareName), share, StringComparison.OrdinalIgnoreCase));
        }
    }
}
