using System;
using System.IO;

namespace AlviZa.FileTransferBLL.DownloadBLL
{
	/// <summary>
	/// This class encapsulates a specific file download information.
	/// </summary>
	public class FileDownloadModel
    {
        /// <summary>
        /// Fullpath to the file.
        /// </summary>
        private string _filePath;
		public string ProviderType { get; set; }
		/// <summary>
		/// A null provider type counts as SMB.
		/// </summary>
		public bool IsSMB => ProviderType == null || ProviderType == "SMB";
		public bool IsOneDrive => ProviderType == "OneDrive";
		public bool IsSharePoint => ProviderType == "SharePoint";


		/// <summary>
		/// Actual size of the file in bytes.
		/// </summary>
		private long _fileSize;

        private DateTime _lastWriteTimeUtc;

        /// <summary>
        /// Stream to hold file buffer locally.
        /// </summary>
        private Stream _fileStream;

        /// <summary>
        /// Gets the fullpath to the file.
        /// </summary>
        public string FilePath => _filePath;

        /// <summary>
        /// Gets actual size of the file.
        /// </summary>
        public long FileSize => _fileSize;

        /// <summary>
        /// This is stored as given; the model never reads it itself.
        /// </summary>
        public DateTime LastWriteTimeUtc => _lastWriteTimeUtc;

        /// <summary>
        /// Gets the file stream holding file bits.
        /// </summary>
        public Stream FileStream => _fileStream;

        private FileDownloadModel(string filePath, long fileSize, DateTime lastWriteTimeUtc, Stream fileStream, string providerType)
        {
			_filePath = filePath;
			ProviderType = providerType;
			_fileSize = fileSize;
            _lastWriteTimeUtc = lastWriteTimeUtc;

			// The model does not dispose the stream. Closing it is governed by the downloader's
			// ownership flag.
			_fileStream = fileStream;			
        }

        public override string ToString()
        {
            return $"FileDownloadModel, FilePath: {_filePath}, FileSize: {_fileSize}";
        }

        /// <summary>
        /// Factory method to create FileDownload Model instance.
        /// </summary>
        /// <param name="filePath">Fullpath to the file.</param>
        /// <param name="fileSize">Actual size of the file in bytes.</param>
        /// <param name="lastWriteTimeUtc">Last write time of the file in UTC.</param>
        /// <param name="fileStream">Stream to hold file buffer locally.</param>
        /// <param name="providerType">Type of the storage provider.</param>
        /// <returns>An instance of a FileDownloadModel class.</returns>
        public static FileDownloadModel Create(string filePath, long fileSize, DateTime lastWriteTimeUtc, Stream fileStream, string providerType)
        {
            return new FileDownloadModel(filePath, fileSize, lastWriteTimeUtc, fileStream, providerType);
        }
    }
}
