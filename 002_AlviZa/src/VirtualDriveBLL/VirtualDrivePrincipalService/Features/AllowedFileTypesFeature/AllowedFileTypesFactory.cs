/*
 * Picks the allowed-list implementation. A null or empty sequence yields the no-op
 * AllowedFileTypesDisabled, so every extension passes; otherwise AllowedFileTypesEnabled checks
 * extensions against the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.AllowedFileTypesFeature
{
    public class AllowedFileTypesFactory
    {
        public static IAllowedFileExtensions Create(IEnumerable<string> allowedFileTypes)
        {
            if (allowedFileTypes == null || allowedFileTypes.Count() == 0)
            {
                return new AllowedFileTypesDisabled();
            }

            return new AllowedFileTypesEnabled(allowedFileTypes);

        }
    }
}
