/*
 * Maps exceptions raised while a virtual drive callback runs to the Win32 error codes returned for
 * that callback, logging each exception first. The checks run in a fixed order and the first match
 * wins: generic .NET exception types first, then native Win32 codes, then rules that apply only to
 * specific callbacks, with an internal-error fallback.
 */
using System;
using System.ComponentModel;
using System.IO;

using AlviZa.VirtualDriveBLL.Types;
using AlviZa.LogServiceBLL;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.AllowedFileTypesFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Services.FileLockServiceBLL;
using BlockedFileTypes = AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.BlockedFileTypesFeature;
using VirtualDriveBlockedFileTypes = AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveBlockedFileTypesFeature;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks
{
    /// <summary>
    /// Adds no state of its own; the constructor passes configuration and service through to
    /// BaseAction.
    /// </summary>
    public abstract class BaseCallback : BaseAction
    {
        /// <summary>
        /// Standard Win32 system error codes that ExceptionToErrorCode returns.
        /// </summary>
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_PATH_NOT_FOUND = 3;
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_INVALID_DRIVE = 15;
        private const int ERROR_SHARING_VIOLATION = 32;
        private const int ERROR_OPERATION_ABORTED = 995;
        private const int ERROR_INTERNAL_ERROR = 1359;

        public BaseCallback(VirtualDriveConfiguration virtualDriveConfiguration, VirtualDriveService virtualDriveService)
            : base(virtualDriveConfiguration, virtualDriveService)
        {
        }

        /// <summary>
        /// Always logs the exception with the callback and path before mapping, so even the
        /// fallback case leaves a trace.
        /// </summary>
        protected int ExceptionToErrorCode(Callback callback, string path, Exception ex)
        {
            Log.LogException(ex, string.Format("Error, Callback: {0}, Path: {1}", callback, path));

            if (ex is FileNotFoundException)
            {
                return ERROR_FILE_NOT_FOUND;
            }

            if (ex is DirectoryNotFoundException)
            {
                return ERROR_PATH_NOT_FOUND;
            }

            if (ex is DriveNotFoundException)
            {
                return ERROR_INVALID_DRIVE;
            }

            if (ex is OperationCanceledException)
            {
                return ERROR_OPERATION_ABORTED;
            }
            
            // The message text check also catches exceptions of other types whose message contains
            // that exception name.
            if (ex is UnauthorizedAccessException || ex.Message.Contains("UserIsNotAuthorizedToPerformTheOperationException"))
            {
                return ERROR_ACCESS_DENIED;
            }

            // A Win32Exception keeps its native code unchanged, so codes not listed above still
            // pass through.
            if (ex is Win32Exception win32Exp)
            {
                return win32Exp.NativeErrorCode;
            }

            // Only an IOException whose direct InnerException is a Win32Exception is unwrapped;
            // deeper nesting falls through.
            if (ex is IOException && ex.InnerException is Win32Exception win32ExpInner)
            {
                return win32ExpInner.NativeErrorCode;
            }

            // These rules depend on the callback: for example, FileIsLockedException during
            // CBOpenFile gives 32, but during CBCreateFile it reaches the 1359 fallback.
            if (callback == Callback.CBDeleteFile && ex is HttpClientBLL.Exceptions.RaltezaHttpClientException)
            {
                return ERROR_ACCESS_DENIED;
            }

            if (callback == Callback.CBCreateFile && ex is BlockedFileTypes.FileExtensionIsBlockedException)
            {
                return ERROR_ACCESS_DENIED;
            }

            if (callback == Callback.CBCreateFile && ex is FileExtensionIsNotAllowed)
            {
                return ERROR_ACCESS_DENIED;
            }

            if (callback == Callback.CBCreateFile && ex is VirtualDriveBlockedFileTypes.FileExtensionIsBlockedException)
            {
                return ERROR_ACCESS_DENIED;
            }

            if (callback == Callback.CBOpenFile && ex is FileIsLockedException)
            {
                return ERROR_SHARING_VIOLATION;
            }

            return ERROR_INTERNAL_ERROR;
        }
    }
}
