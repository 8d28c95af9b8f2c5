/*
 * Wrapper that chooses a modify-quota state at construction and shares the state interface used by
 * the delete quota. The deactivated no-op is the default, and the activated counting state is used
 * only when Activated is true. Process forwards each call, with its context and callback, to
 * whichever state was chosen.
 */
using System;
using System.CodeDom;
using AlviZa.VirtualDriveBLL.Contexts;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveFileInfoFeature;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.CallbackController
{
    public class ModifyFileQuotaExceeded 
    {
        private IDeleteFileQuotaExceeded _state = new ModifyFileQuotaExceededDeactivated();

        public ModifyFileQuotaExceeded(FileOperationParameters fileOperationParameters)
        {
            if (fileOperationParameters.Activated)
            {
                _state = new ModifyFileQuotaExceededActivated(fileOperationParameters);
            }
        }
        public void Process(FileContext fileContext, Action onDeleteFileQuotaExceeded)
        {
            _state.Process(fileContext, onDeleteFileQuotaExceeded);
        }
    }
}
