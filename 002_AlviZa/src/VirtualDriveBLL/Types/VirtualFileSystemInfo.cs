/*
 * Holds one entry of the drive, a file or a folder, as a plain settable object, together with the
 * ways the client changes it. Update copies every writable property from a newer entry by
 * reflection, so new properties are carried along without extra code. Rename keeps FullName in
 * step with Name. The Mark and Create methods turn entries into placeholders: blocked or oversized
 * files become empty .txt entries flagged Remapped, and DLP folders become read-only directories.
 */
using System;
using System.IO;

namespace AlviZa.VirtualDriveBLL.Types
{
    /// <summary>
    /// A file or folder of the drive: the server's file-entry JSON, plus what the client keeps
    /// about it (refresh and download times, remapped names).
    /// </summary>
    public class VirtualFileSystemInfo
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public string FullPathReal { get; set; }
        public string Extension { get; set; }
        public string ProviderType { get; set; }
        public long Length { get; set; }
        public FileAttributes Attributes { get; set; }
        public DateTime CreationTimeUtc { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }

        public bool Exists { get; set; }
        public bool IsFolder { get; set; }
        /// <summary>
        /// IsFile is derived, not stored. Update's reflective copy skips it because it cannot be
        /// written, and it always follows IsFolder.
        /// </summary>
        public bool IsFile => !IsFolder;
        public bool IsLocked { get; set; }
        public bool OfficeFileOpenedDirectly { get; set; }
        public bool PdfFileOpenedDirectly { get; set; }
        public bool PublicSharingDisabled { get; set; }
        public bool IsSMB { get; set; }
        public bool IsOneDrive { get; set; }
        public bool IsSharePoint { get; set; }
        public bool IsAzureFileShare { get; set; }
        public bool IsAzureBlob { get; set; }
        public bool IsAzureDataLake { get; set; }
        public bool IsStorageApi { get; set; }
        public bool DownloadDisabled { get; set; }
        public bool CanCreateUploadSession { get; set; }

        // Set by the client.
        public DateTime LastDownloadTimeUtc { get; set; }
        public DateTime LastRefreshTimeUtc { get; set; }
        /// <summary>The entry is shown under a changed name or size and is not refreshed.</summary>
        public bool Remapped { get; set; }
        public bool ExceedsFileSize { get; set; }
        /// <summary>
        /// This starts true for every new entry, including those made by the Create methods.
        /// </summary>
        public bool GetFileInfoFromServer { get; set; } = true;

        public bool RefreshNeeded(double refreshIntervalInSeconds)
        {
            // An entry never refreshed has LastRefreshTimeUtc at DateTime.MinValue, so it always
            // needs a refresh.
            return (DateTime.UtcNow - LastRefreshTimeUtc).TotalSeconds > refreshIntervalInSeconds;
        }

        /// <summary>Takes over the newer entry's values; a download time is kept unless the newer one is later.</summary>
        public void Update(VirtualFileSystemInfo other)
        {
            if (other == null || ReferenceEquals(other, this)) return;
            // The download time is read before the loop, because the loop overwrites
            // LastDownloadTimeUtc with the other entry's value. For example, this entry at 10:05
            // and the other at 10:00 keeps 10:05.
            DateTime lastDownload = other.LastDownloadTimeUtc > LastDownloadTimeUtc ? other.LastDownloadTimeUtc : LastDownloadTimeUtc;
            foreach (var property in typeof(VirtualFileSystemInfo).GetProperties())
            {
                // CanWrite skips IsFile. Every other property comes from the other entry,
                // including client-set ones such as Remapped and LastRefreshTimeUtc.
                if (property.CanWrite) property.SetValue(this, property.GetValue(other));
            }
            LastDownloadTimeUtc = lastDownload;
        }

        public void Rename(string newName)
        {
            // The tail of FullName is swapped only when it ends with the old name. For example,
            // "docs\a.txt" renamed to "b.pdf" gives "docs\b.pdf"; otherwise FullName is left as it
            // is.
            if (!string.IsNullOrEmpty(FullName) && !string.IsNullOrEmpty(Name) && FullName.EndsWith(Name))
            {
                FullName = FullName.Substring(0, FullName.Length - Name.Length) + newName;
            }
            Name = newName;
            Extension = Path.GetExtension(newName);
        }

        public void MarkFileAsBlocked()
        {
            // The old name goes inside the new one, so "x.exe" becomes "[blocked file
            // type][x.exe].txt". FullName is not changed.
            Remap("[blocked file type][" + Name + "].txt");
        }

        public void MarkFileAsExceedFileSizeLimit()
        {
            Remap("[exceeded max download size][" + Name + "].txt");
            ExceedsFileSize = true;
        }

        public void MarkFileAsOffline()
        {
            Attributes |= FileAttributes.Offline;
        }

        /// <summary>A folder whose files may not be downloaded: shown read-only.</summary>
        public void MarkFolderAsDLP()
        {
            // This also sets Directory, so the attributes show a folder even when IsFolder is
            // false.
            Attributes |= FileAttributes.Directory | FileAttributes.ReadOnly;
        }

        /// <summary>A shortcut the server resolves to a folder is listed as a folder.</summary>
        public void MarkShortcutAsDirectory()
        {
            if (string.Equals(Path.GetExtension(Name), ".lnk", StringComparison.OrdinalIgnoreCase))
            {
                IsFolder = true;
                Attributes |= FileAttributes.Directory;
            }
        }

        public static VirtualFileSystemInfo CreateDLPFolder(string name)
        {
            var folder = new VirtualFileSystemInfo
            {
                Name = name,
                FullName = name,
                IsFolder = true,
                Exists = true,
                Remapped = true,
                CreationTimeUtc = DateTime.UtcNow,
                LastWriteTimeUtc = DateTime.UtcNow,
                LastRefreshTimeUtc = DateTime.UtcNow
            };
            folder.MarkFolderAsDLP();
            return folder;
        }

        public static VirtualFileSystemInfo CreateEmptyVirtualFileSystemInfo(string path)
        {
            // This is a placeholder for a path that does not exist. It counts as freshly
            // refreshed, so RefreshNeeded stays false until the interval passes.
            return new VirtualFileSystemInfo
            {
                Name = Path.GetFileName(path),
                FullName = path,
                Exists = false,
                LastRefreshTimeUtc = DateTime.UtcNow
            };
        }

        private void Remap(string name)
        {
            Name = name;
            Extension = ".txt";
            Length = 0;
            Remapped = true;
        }
    }
}
