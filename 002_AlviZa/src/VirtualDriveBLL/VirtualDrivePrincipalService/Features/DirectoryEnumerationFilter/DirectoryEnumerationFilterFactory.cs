/*
 * Picks the directory filter. A null or empty allowed-shares sequence yields the no-op filter;
 * otherwise the root-share filter is built over that sequence.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.DirectoryEnumerationFilter
{
    public class DirectoryEnumerationFilterFactory
    {
        public static IDirectoryEnumerationFilter Create(IEnumerable<string> allowedShares)
        {
            if (allowedShares == null || !allowedShares.Any())
            {
                return new NoDirectoryEnumerationFilter();
            }

            return new AllowedRootSharesDirectoryEnumerationFilter(allowedShares);

        }
    }
}
