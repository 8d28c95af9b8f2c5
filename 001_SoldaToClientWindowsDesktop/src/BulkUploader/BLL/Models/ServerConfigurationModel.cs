namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models
{
    /// <summary>
    /// The server folder's provider and the server's upload rules for a bulk upload.
    /// </summary>
    public class ServerConfigurationModel
    {
        public bool CanUploadDirectly { get; set; }
        /// <summary>"SMB" for a Windows file share.</summary>
        public string ProviderType { get; set; }
        public bool UseCustomLoginProvider { get; set; }
        /// <summary>Files are written through the start/write/end calls.</summary>
        public bool ApiWriteFile5Enabled { get; set; }
        /// <summary>Largest file in bytes; -1 = no limit.</summary>
        public long MaxFileSizeUpload { get; set; } = -1;
        public string[] BlockedFileTypes { get; set; }
        /// <summary>When not empty, only these types may be uploaded.</summary>
        public string[] AllowedFileTypes { get; set; }
    }
}
