using System;
using System.Diagnostics;
using System.IO;
using AlviZa.WindowsApi;

namespace AlviZa.FileTransferBLL.UploadBLL
{
    /// <summary>
    /// One file on its way to the server: where it is (local cache file, server path, drive
    /// path), what kind of storage takes it, and the upload's progress. The counters are fields,
    /// changed through Interlocked by several upload threads.
    /// </summary>
    public class FileUploadModel
    {
        public int ChunksUploading;
        public int FailureCount;
        public long BytesWritten;

        public bool Cancelled { get; set; }
        public string FileId { get; set; }
        public long FileLen { get; set; }

        public string LocalFilePath { get; set; }
        public string ServerFilePath { get; set; }
        public string DriveLetterPath { get; set; }
        public string ServerBackupPath { get; set; }
        public string ClipboardSourcePath { get; set; }
        public string SimplifiedLocalFilePath => SimplifyPath(LocalFilePath);

        public string ProviderType { get; set; }
        public bool IsNewFile { get; set; }
        public bool IsSMB { get; set; }
        public bool IsOneDriveOrSharePoint { get; set; }
        public bool IsStorageApi { get; set; }
        public bool CanCreateUploadSession { get; set; }

        public IProgressDialog ProgressDialog { get; set; }
        public Stopwatch StopWatch { get; set; }
        public DateTime UploadStartTime { get; set; }
        public DateTime CreationTimeUtc { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }

        /// <summary>A path shortened for messages and logs: its folder's name and the file name.</summary>
        public static string SimplifyPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            string folder = Path.GetFileName(Path.GetDirectoryName(path) ?? "");
            return string.IsNullOrEmpty(folder) ? Path.GetFileName(path) : Path.Combine(folder, Path.GetFileName(path));
        }
    }
}
