/*
 * Chooses the operation-rate watcher. When the parameters are activated, it builds the enabled
 * watcher, which immediately starts its background task with the given callback; otherwise it
 * returns the no-op watcher.
 */
using System;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.ExceedsAllowedFileOperationsFeature
{
    public class ExceedsAllowedFileOperationsFactory
    {
        public static IExceedsAllowedFileOperations Create(ExceedsAllowedFileOperationsParameters parameters, Action exceedsAllowedFileOperations)
        {
            if (parameters.Activated)
            {
                return new ExceedsAllowedFileOperationsEnabled(parameters, exceedsAllowedFileOperations);
            }

            return new ExceedsAllowedFileOperationsDisabled();

        }
    }
}
