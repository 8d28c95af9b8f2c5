using AlviZa.VirtualDriveBLL.VirtualDriveCallbacks;
using System;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveCallbackWatcherFeature
{
    /// <summary>
    /// Raises ExceedsAllowedFileOperationNumber when reported operations pass the allowed number.
    /// </summary>
    public interface IVirtualDriveCallbackWatcher
    {
        event Action ExceedsAllowedFileOperationNumber;
        void OperationExecuted(string filePath, Callback callback);
    }
}
