/*
 * Exception thrown by the blocked-list check. The private constructor forces creation through
 * Create, which puts the offending extension into the message.
 */
using System;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.BlockedFileTypesFeature
{
    public class FileExtensionIsBlockedException : Exception
    {
        private FileExtensionIsBlockedException(string message)
            : base(message)
        {
        }

        public static FileExtensionIsBlockedException Create(string fileExtension)
        {
            return new FileExtensionIsBlockedException("File extension: " + fileExtension + " is on the blocked list");
        }
    }
}
