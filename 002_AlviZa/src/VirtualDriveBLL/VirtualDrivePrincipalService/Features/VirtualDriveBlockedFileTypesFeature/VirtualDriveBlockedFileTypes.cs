/*
 * Rejects a file extension by throwing when it appears in a configured list of blocked extensions,
 * ignoring case. Otherwise the method returns with no effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveBlockedFileTypesFeature;

public class VirtualDriveBlockedFileTypes
{
    private readonly IEnumerable<string> _virtualDriveBlockedFileExtensions;

    public VirtualDriveBlockedFileTypes(IEnumerable<string> virtualDriveBlockedFileExtensions)
    {
        _virtualDriveBlockedFileExtensions = virtualDriveBlockedFileExtensions;
    }

    public void ThrowExceptionIfVirtualDriveFileExtensionIsBlocked(string extension)
    {
        if (_virtualDriveBlockedFileExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
        {
            // The exception message is the extension itself, not a sentence, so Message reads, for
            // example, ".exe".
            throw FileExtensionIsBlockedException.Create(extension);
        }
    }
}

public class FileExtensionIsBlockedException : Exception
{
    /// <summary>
    /// The constructor is private, so Create is the only way to build this exception.
    /// </summary>
    private FileExtensionIsBlockedException(string message) : base(message) { }

    public static FileExtensionIsBlockedException Create(string message)
    {
        return new FileExtensionIsBlockedException(message);
    }
}
