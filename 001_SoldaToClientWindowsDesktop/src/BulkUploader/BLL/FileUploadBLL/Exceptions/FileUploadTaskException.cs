using System;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL.Enums;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL.Exceptions
{
    /// <summary>An upload that cannot go on, and why (ExceptionType).</summary>
    public class FileUploadTaskException : Exception
    {
        public FileUploadTaskExceptionEnum ExceptionType { get; }

        public FileUploadTaskException(string message, FileUploadTaskExceptionEnum exceptionType) : base(message)
        {
            ExceptionType = exceptionType;
        }

        /// <summary>
        /// Throws for a failed write, its kind read from the server's text: an ended session
        /// stops every upload, a storage that asks to sign in again too, anything else is tried
        /// again.
        /// </summary>
        public static void ThrowException(string message)
        {
            message = message ?? string.Empty;
            var exceptionType = FileUploadTaskExceptionEnum.GeneralException;
            if (message.Contains("Session is expired"))
            {
                exceptionType = FileUploadTaskExceptionEnum.None;
            }
            else if (message.Contains("IOProviderUnathorized") || message.Contains("Access token has expired"))
            {
                exceptionType = FileUploadTaskExceptionEnum.ProviderIsUnauthorized;
            }
            throw new FileUploadTaskException(message, exceptionType);
        }
    }
}
