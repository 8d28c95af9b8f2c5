using System;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadServerApiBLL
{
    /// <summary>
    /// The server calls of the bulk uploader. Paths are server paths ("Share\folder\file").
    /// </summary>
    public interface IFileUploadApi
    {
        string ServerName { get; }
        string SessionId { get; }
        /// <summary>Whether the folder exists, with its provider ("SMB", ...) and whether files may go straight to its storage.</summary>
        bool DirectoryExists(string path, out string providerType, out bool canUploadDirectly);
        /// <summary>The mapped shares as "X: (Share)".</summary>
        string[] GetDrives();
        /// <summary>The sub-folders of a folder picked in the server browser ("X: (Share)\folder"), in the same form.</summary>
        string[] GetChildren(string path, out bool success);
        bool FileExists(string path);
        bool SetFileLength(string path, long length);
        void SetFileDateTimeStamp(string path, DateTime creationTimeUtc, DateTime lastAccessTimeUtc, DateTime lastWriteTimeUtc);
        bool DeleteFile(string path);
    }
}
