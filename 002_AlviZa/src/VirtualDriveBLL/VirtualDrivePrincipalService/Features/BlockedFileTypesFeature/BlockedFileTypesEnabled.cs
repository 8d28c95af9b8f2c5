/*
 * Blocked-list check, the mirror of the allowed-list check. An extension that is in the configured
 * list can run the callback, get true from IsBlockedExtension, or throw
 * FileExtensionIsBlockedException. All three methods use the same case-insensitive ordinal
 * comparison, so they always agree on whether an extension is blocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.BlockedFileTypesFeature
{
    public class BlockedFileTypesEnabled : IBlockedFileExtensions
    {
        /// <summary>
        /// Stored as given by the constructor. Contains with OrdinalIgnoreCase means "EXE" is
        /// blocked when "exe" is listed.
        /// </summary>
        private IEnumerable<string> _blockedFileTypes;
        public BlockedFileTypesEnabled(IEnumerable<string> blockedFileTypes)
        {
            _blockedFileTypes = blockedFileTypes;
        }

        public bool IsBlockedExtension(string extension)
        {
            return _blockedFileTypes.Contains(extension, StringComparer.OrdinalIgnoreCase);
        }

        public void ExecuteActionIfFileExtensionIsBlocked(string extension, Action onFileExtensionBlocked)
        {
            if (_blockedFileTypes.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                onFileExtensionBlocked();
            }
        }

        public void ThrowExceptionIfFileExtensionIsBlocked(string extension)
        {
            if (_blockedFileTypes.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                throw FileExtensionIsBlockedException.Create(extension);
            }
        }
    }
}
