/*
 * Declares the matching checks for blocked extensions: throw, run a callback, or return whether
 * the extension is blocked.
 */
using System;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.BlockedFileTypesFeature
{
    public interface IBlockedFileExtensions
    {
        void ThrowExceptionIfFileExtensionIsBlocked(string extension);
        void ExecuteActionIfFileExtensionIsBlocked(string extension, Action onFileExtensionBlocked);
        bool IsBlockedExtension(string extension);
    }
}
