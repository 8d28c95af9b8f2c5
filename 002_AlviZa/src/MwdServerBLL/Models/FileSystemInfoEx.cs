using AlviZa.IOServiceBLL.Services;
using System;
using System.IO;

namespace SoldaTo.Client.Windows.Desktop.Models
{
    /// <summary>
    /// A file or folder as the server describes it (its file-info JSON). In the client's Models
    /// namespace, where its users look for it; kept in AlviZa because the server calls that answer
    /// it live here.
    /// </summary>
    public class FileSystemInfoEx
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Extension { get; set; }
        public string FullPathReal { get; set; }
        public long Length { get; set; }
        public FileAttributes Attributes { get; set; }
        public DateTime CreationTimeUtc { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
        public bool IsFolder { get; set; }
        public bool IsFile { get; set; }
        public bool Exists { get; set; }
        public bool IsLocked { get; set; }
        public bool OfficeFileOpenedDirectly { get; set; }
        public string WopiEditUrl { get; set; }
        public string XmlLocks { get; set; }
        public string XmlProperties { get; set; }
        public string ProviderType { get; set; }
        public bool IsStorageApi { get; set; }

        /// <summary>
        /// True for a Word, Excel or PowerPoint file, judged by the name's extension.
        /// </summary>
        public bool IsOfficeFile()
        {
            return PathService.IsOfficeFile(Name);
        }
    }
}
