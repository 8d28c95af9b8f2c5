/*
 * Declares a Process step over a FileContext that receives the action to invoke when a delete
 * quota is exceeded.
 */
using AlviZa.VirtualDriveBLL.Contexts;
using System;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.CallbackController
{
    public interface IDeleteFileQuotaExceeded
    {
        void Process(FileContext fileContext, Action onDeleteFileQuotaExceeded);
    }
}
