using System;
using SoldaTo.Client.Windows.Desktop.Utils;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models
{
    /// <summary>
    /// One local file of a bulk upload and where it goes on the server. Kept as JSON in the
    /// uploader's disk list, so only plain values are stored; the event is not.
    /// </summary>
    public class FileUploadModel
    {
        public int Id { get; set; }
        public string LocalFilePath { get; set; }
        public string LocalDirectoryPath { get; set; }

        private string _relativeFilePath;
        /// <summary>
        /// The path shown in the upload window; a rename on the server (keep both) raises
        /// RelativeFilePathChanged.
        /// </summary>
        public string RelativeFilePath
        {
            get => _relativeFilePath;
            set
            {
                _relativeFilePath = value;
                RelativeFilePathChanged?.Invoke(value);
            }
        }

        public event Action<string> RelativeFilePathChanged;

        public string ServerFilePath { get; set; }
        public string ServerDirectoryPath { get; set; }
        public long FileSize { get; set; }
        public string FileSizeString => FileSize.SizeSuffix(1);
        /// <summary>Bytes sent in one write.</summary>
        public int UploadBufferSize { get; set; }
        public int NumberOfDownloadThreads { get; set; }
        public DateTime CreationTimeUTC { get; set; }
        public DateTime LastAccessTimeUTC { get; set; }
        public DateTime LastWriteTimeUTC { get; set; }
    }
}
