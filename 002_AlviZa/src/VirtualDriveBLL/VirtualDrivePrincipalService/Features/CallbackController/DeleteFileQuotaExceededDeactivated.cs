/*
 * No-op delete-quota state, used when the feature is not activated. Process ignores its arguments
 * and never invokes the callback.
 */
using System;
using AlviZa.VirtualDriveBLL.Contexts;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.CallbackController
{
    public class DeleteFileQuotaExceededDeactivated : IDeleteFileQuotaExceeded
    {
        public void Process(FileContext fileContext, Action onDeleteFileQuotaExceeded)
        {
            ;
        }
    }
}
