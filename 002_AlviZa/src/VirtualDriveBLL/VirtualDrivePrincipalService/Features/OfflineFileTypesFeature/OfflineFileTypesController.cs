/*
 * Tells whether a file should be marked offline by looking up its extension in a list, ignoring
 * case. The list is enumerated again on every call.
 */
using AlviZa.VirtualDriveBLL.Types;
using System.Collections.Generic;
using System.Linq;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.OfflineFileTypesFeature;

public class OfflineFileTypesController
{
    private readonly IEnumerable<string> _offlineFileExtensions;

    public OfflineFileTypesController(IEnumerable<string> offlineFileExtensionsList)
    {
        _offlineFileExtensions = offlineFileExtensionsList;
    }

    public bool FileTypeShouldBeMarkedAsOffline(VirtualFileSystemInfo virtualFileSystemInfo)
    {
        return _offlineFileExtensions.Contains(virtualFileSystemInfo.Extension, System.StringComparer.OrdinalIgnoreCase);
    }
}
