/*
 * No-op modify-quota state, used when the feature is not activated. It never invokes the callback.
 */
using System;
using AlviZa.VirtualDriveBLL.Contexts;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.CallbackController
{
    public class ModifyFileQuotaExceededDeactivated : IDeleteFileQuotaExceeded
    {
        public void Process(FileContext fileContext, Action onDeleteFileQuotaExceeded)
        {
            ;
        }
    }
}
