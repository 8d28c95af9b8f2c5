/*
 * Declares three ways to act on an extension missing from an allowed list: run a callback, throw,
 * or return a bool.
 */
using System;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.AllowedFileTypesFeature
{
    public interface IAllowedFileExtensions
    {
        void ExecuteActionIfFileExtensionIsNotInAllowedList(string extension, Action onFileNotInAllowedList);
        void ThrowExceptionIfFileExtensionIsNotInAllowedList(string extension);
        bool IsNotAllowedExtension(string extension);
    }
}
