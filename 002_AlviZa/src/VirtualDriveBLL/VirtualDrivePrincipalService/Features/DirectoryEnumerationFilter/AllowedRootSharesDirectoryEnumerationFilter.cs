/*
 * Directory-listing filter that hides root entries whose names are not in the allowed shares list.
 * It acts only when the listed path is the root, given as "" or "\\"; deeper directories are left
 * untouched. Name matching uses the current culture and ignores case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlviZa.VirtualDriveBLL.Types;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.DirectoryEnumerationFilter
{
    public class AllowedRootSharesDirectoryEnumerationFilter : IDirectoryEnumerationFilter
    {
        private IEnumerable<string> _allowedShares;

        public AllowedRootSharesDirectoryEnumerationFilter(IEnumerable<string> allowedShares)
        {
            _allowedShares = allowedShares;
        }
        public void Filter(string directoryPath, IList<VirtualFileSystemInfo> list)
        {
            if (directoryPath == "" || directoryPath == "\\")
            {
                // Walking backwards lets RemoveAt drop items without shifting the entries still to
                // be visited. For example, with allowed {"Projects"}, a root list of [projects,
                // Temp] becomes [projects].
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (!_allowedShares.Contains(list[i].Name, StringComparer.CurrentCultureIgnoreCase))
                    {
                        list.RemoveAt(i);
                    }
                }
            }

        }
    }
}
