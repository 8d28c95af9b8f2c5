/*
 * Declares tracking of executed operations, each reported with a file path and Callback kind, plus
 * a Stop method.
 */
using AlviZa.VirtualDriveBLL.VirtualDriveCallbacks;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.ExceedsAllowedFileOperationsFeature
{
    public interface IExceedsAllowedFileOperations
    {
        void OperationExecuted(string filePath, Callback callback);
        void Stop();
    }
}
