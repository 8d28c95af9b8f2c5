/*
 * Exception thrown by the allowed-list check. The private constructor forces callers to use
 * Create, which builds a message that names the rejected extension.
 */
using System;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.AllowedFileTypesFeature
{
    public class FileExtensionIsNotAllowed : Exception
    {
        private FileExtensionIsNotAllowed(string message) 
            : base(message)
        {
        }

        public static FileExtensionIsNotAllowed Create(string fileExtension)
        {
            return new FileExtensionIsNotAllowed("File extension: " + fileExtension + " is not on the allowed list");
        }
    }
}
