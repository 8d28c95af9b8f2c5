using System;
using System.IO;
using System.Linq;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models;
using SoldaTo.Client.Windows.Desktop.Utils;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadRulesBLL
{
    /// <summary>
    /// The server's upload rules for one file: blocked types, allowed types and the size limit.
    /// </summary>
    public class FileUploadRuleController : IDisposable
    {
        private ServerConfigurationModel _serverConfiguration;
        private FileUploadModel _fileUploadModel;

        public FileUploadRuleController(ServerConfigurationModel serverConfiguration, FileUploadModel fileUploadModel)
        {
            _serverConfiguration = serverConfiguration;
            _fileUploadModel = fileUploadModel;
        }

        /// <summary>
        /// Throws FileUploadRuleException, with the reason, for a file the server does not take.
        /// Types are compared without case and with or without "*." ("exe", ".exe", "*.exe").
        /// </summary>
        public void ValidateUploadRules()
        {
            string extension = Path.GetExtension(_fileUploadModel.LocalFilePath).TrimStart('.');
            bool listed(string[] types) => types.Any(t => string.Equals(t.TrimStart('*', '.'), extension, StringComparison.OrdinalIgnoreCase));

            if (_serverConfiguration.BlockedFileTypes?.Length > 0 && listed(_serverConfiguration.BlockedFileTypes))
            {
                throw new FileUploadRuleException($"The file type .{extension} is blocked on the server.");
            }
            if (_serverConfiguration.AllowedFileTypes?.Length > 0 && !listed(_serverConfiguration.AllowedFileTypes))
            {
                throw new FileUploadRuleException($"The file type .{extension} is not allowed on the server.");
            }
            if (_serverConfiguration.MaxFileSizeUpload >= 0 && _fileUploadModel.FileSize > _serverConfiguration.MaxFileSizeUpload)
            {
                throw new FileUploadRuleException($"The file is larger than the server's limit of {_serverConfiguration.MaxFileSizeUpload.SizeSuffix(1)}.");
            }
        }

        public void Dispose()
        {
            _serverConfiguration = null;
            _fileUploadModel = null;
        }
    }

    /// <summary>A file the server's upload rules refuse; the message says why.</summary>
    public class FileUploadRuleException : Exception
    {
        public FileUploadRuleException(string message) : base(message)
        {
        }
    }
}
