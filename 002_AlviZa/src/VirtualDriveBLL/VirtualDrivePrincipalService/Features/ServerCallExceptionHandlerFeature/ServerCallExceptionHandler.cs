/*
 * Runs a server call and routes its outcome. On success, it raises server-available and then runs
 * the caller's success handler. If the HTTP client throws, the exception goes to the caller's
 * exception handler. It also owns one EnumerateDirectoryHandler and one GetFileInfoHandler, both
 * built with the same dispatcher and events, so callers can pass their handling methods as the
 * exception handler.
 */
using System;
using AlviZa.HttpClientBLL.Exceptions;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.ServerCallExceptionHandlerFeature
{
    public class ServerCallExceptionHandler
    {
        private readonly VirtualDriveEvents _virtualDriveEvents;
        public EnumerateDirectoryHandler EnumerateDirectoryHandler => _enumerateDirectoryHandler;
        public GetFileInfoHandler GetFileInfoHandler => _getFileInfoHandler;

        private EnumerateDirectoryHandler _enumerateDirectoryHandler;
        private GetFileInfoHandler _getFileInfoHandler;
        public ServerCallExceptionHandler(VirtualDriveEventDispatcher virtualDriveEventDispatcher, VirtualDriveEvents virtualDriveEvents)
        {
            _virtualDriveEvents = virtualDriveEvents;
            _enumerateDirectoryHandler = new EnumerateDirectoryHandler(virtualDriveEventDispatcher, virtualDriveEvents);
            _getFileInfoHandler = new GetFileInfoHandler(virtualDriveEventDispatcher, virtualDriveEvents);
        }

        public T Handle<T>(Func<T> Func, Action SuccessHandler, Func<RaltezaHttpClientException, T> ExceptionHandler)
        {
            try
            {
                // The server-available event and the success handler sit inside the try block, so
                // an HTTP client exception thrown from either is also passed to ExceptionHandler.
                T result = Func.Invoke();
                _virtualDriveEvents.InvokeServerIsAvailable();
                SuccessHandler.Invoke();
                return result;
            }
            catch (RaltezaHttpClientException ex)
            {
                // Only RaltezaHttpClientException is caught; any other exception type propagates
                // to the caller. The caller gets whatever value the handler returns, which for
                // directory listings is an empty list.
                return ExceptionHandler.Invoke(ex);
            }

        }



        /// <summary>
        /// Overload for calls without a result. It follows the same order (the action, then
        /// server-available, then the success handler) and catches the same exception type.
        /// </summary>
        public void Handle(Action action, Action SuccessHandler, Action<RaltezaHttpClientException> ExceptionHandler)
        {
            try
            {
                action.Invoke();
                _virtualDriveEvents.InvokeServerIsAvailable();
                SuccessHandler.Invoke();
            }
            catch (RaltezaHttpClientException ex)
            {
                ExceptionHandler.Invoke(ex);
            }
        }
    }
}
