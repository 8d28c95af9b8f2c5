/*
 * Picks the blocked-list implementation. A null or empty sequence yields BlockedFileTypesDisabled,
 * which blocks nothing; any non-empty sequence yields BlockedFileTypesEnabled over that sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.BlockedFileTypesFeature
{
    public class BlockedFileTypesFactory
    {
        public static IBlockedFileExtensions Create(IEnumerable<string> blockedFileTypesArray)
        {
            if (blockedFileTypesArray == null || blockedFileTypesArray.Count() == 0)
            {
                return new BlockedFileTypesDisabled();
            }

            return new BlockedFileTypesEnabled(blockedFileTypesArray);

        }
    }
}
