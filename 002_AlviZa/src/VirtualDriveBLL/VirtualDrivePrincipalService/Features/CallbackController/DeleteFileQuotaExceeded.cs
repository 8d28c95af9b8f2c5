/*
 * Wrapper that chooses a delete-quota state once, at construction. The no-op deactivated state is
 * the default, and it is replaced by the activated counting state when the parameters' Activated
 * flag is set. Process forwards every call to the chosen state, and that state decides whether to
 * invoke the callback.
 */
using System;
using System.CodeDom;
using AlviZa.VirtualDriveBLL.Contexts;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveFileInfoFeature;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.CallbackController
{
    public class DeleteFileQuotaExceeded 
    {
        private IDeleteFileQuotaExceeded _state = new DeleteFileQuotaExceededDeactivated();

        public DeleteFileQuotaExceeded(FileOperationParameters deleteFileQuotaExceededParameters)
        {
            if (deleteFileQuotaExceededParameters.Activated)
            {
                _state = new DeleteFileQuotaExceededActivated(deleteFileQuotaExceededParameters);
            }
        }
        public void Process(FileContext fileContext, Action onDeleteFileQuotaExceeded)
        {
            _state.Process(fileContext, onDeleteFileQuotaExceeded);
        }
    }
}
