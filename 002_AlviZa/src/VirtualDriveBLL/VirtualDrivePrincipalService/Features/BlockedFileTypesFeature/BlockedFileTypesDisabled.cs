/*
 * No-op blocked-list implementation, used when no blocked list is configured: no extension is
 * reported as blocked, the callback never runs and nothing is thrown.
 */
using System;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.BlockedFileTypesFeature
{
    public class BlockedFileTypesDisabled : IBlockedFileExtensions
    {
        public bool IsBlockedExtension(string extension)
        {
            return false;
        }

        public void ExecuteActionIfFileExtensionIsBlocked(string extension, Action onFileExtensionBlocked)
        {
            ;
        }

        public void ThrowExceptionIfFileExtensionIsBlocked(string extension)
        {
            ;
        }
    }
}
