/*
 * Allowed-list check. An extension that is not in the configured list can be handled in one of
 * three ways, and the caller picks which by the method it calls: run a callback, get true from
 * IsNotAllowedExtension, or get a FileExtensionIsNotAllowed exception. All three use the same
 * comparison, so they always agree on the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.AllowedFileTypesFeature
{
    public class AllowedFileTypesEnabled : IAllowedFileExtensions
    {
        /// <summary>
        /// Stored as given by the constructor. Each method runs Contains over it with
        /// OrdinalIgnoreCase, so "PDF" matches a listed "pdf", but no culture-specific case folding
        /// applies.
        /// </summary>
        private IEnumerable<string> _allowedFileTypes;
        public AllowedFileTypesEnabled(IEnumerable<string> allowedFileTypes)
        {
            _allowedFileTypes = allowedFileTypes;
        }

        public void ExecuteActionIfFileExtensionIsNotInAllowedList(string extension, Action onFileNotInAllowedList)
        {
            if (!_allowedFileTypes.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                onFileNotInAllowedList();
            }
        }

        public bool IsNotAllowedExtension(string extension)
        {
            return !_allowedFileTypes.Contains(extension, StringComparer.OrdinalIgnoreCase);
        }

        public void ThrowExceptionIfFileExtensionIsNotInAllowedList(string extension)
        {
            if (!_allowedFileTypes.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                throw FileExtensionIsNotAllowed.Create(extension);
            }
        }
    }
}
