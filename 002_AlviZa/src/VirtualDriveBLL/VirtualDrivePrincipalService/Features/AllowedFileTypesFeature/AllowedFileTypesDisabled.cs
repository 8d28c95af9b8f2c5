/*
 * No-op allowed-list implementation, returned by the factory when no allowed list is configured:
 * every extension counts as allowed, the callback never runs and nothing is thrown.
 */
using System;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.AllowedFileTypesFeature
{
    public class AllowedFileTypesDisabled : IAllowedFileExtensions
    {
        public void ExecuteActionIfFileExtensionIsNotInAllowedList(string extension, Action onFileNotInAllowedList)
        {
             ;
        }

        public bool IsNotAllowedExtension(string extension)
        {
            return false;
        }

        public void ThrowExceptionIfFileExtensionIsNotInAllowedList(string extension)
        {
            ;
        }
    }
}
