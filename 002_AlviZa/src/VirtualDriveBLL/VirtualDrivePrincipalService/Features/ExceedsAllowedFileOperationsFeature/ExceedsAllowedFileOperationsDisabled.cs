/*
 * Inactive operation-rate watcher. Recording an operation and stopping both do nothing, and the
 * exceeded callback is never invoked.
 */
using AlviZa.VirtualDriveBLL.VirtualDriveCallbacks;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.ExceedsAllowedFileOperationsFeature
{
    public class ExceedsAllowedFileOperationsDisabled : IExceedsAllowedFileOperations
    {
        public void OperationExecuted(string filePath, Callback callback)
        {
        }

        public void Stop()
        {
        }
    }
}
