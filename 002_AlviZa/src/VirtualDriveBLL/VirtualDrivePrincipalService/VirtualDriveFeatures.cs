/*
 * Groups a drive's feature objects into one immutable bundle that is passed around instead of a
 * dozen separate parameters. Every member is set once in the constructor and exposed read-only,
 * and the constructor stores what it is given without checks. Interface-typed members can hold
 * either an enabled or a disabled implementation, so consumers call them the same way whatever the
 * configuration.
 */
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.AllowedFileTypesFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.BlockedFileTypesFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.CallbackController;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.DirectoryEnumerationFilter;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.ExceedsAllowedFileOperationsFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.LogBlockedFilesFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.MaximumAllowedFileSizeFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.OfflineFileTypesFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.ServerCallExceptionHandlerFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveBlockedFileTypesFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService;

public class VirtualDriveFeatures
    {
        public IBlockedFileExtensions BlockedFileExtensions { get; }
        public IAllowedFileExtensions AllowedFileExtensions { get; }
        /// <summary>
        /// When built by its factory, a limit of zero or below gives the variant that reports
        /// nothing as too large.
        /// </summary>
        public IMaximumAllowedFileSize MaximumAllowedFileSize { get; }
        /// <summary>
        /// Throws FileExtensionIsBlockedException for a listed extension rather than returning a
        /// flag.
        /// </summary>
        public VirtualDriveBlockedFileTypes VirtualDriveBlockedFileTypes { get; }
        /// <summary>
        /// Matches a file's extension against its list, ignoring case.
        /// </summary>
        public OfflineFileTypesController OfflineFileTypesController { get; }
        public IDirectoryEnumerationFilter DirectoryEnumerationFilter { get; }
        public ILogBlockedFiles LogBlockedFiles { get; }
        public ServerCallExceptionHandler ServerCallExceptionHandler { get; }
        /// <summary>
        /// Invoke always dispatches, while InvokeWithoutMessageRepetition drops a message equal to
        /// the previous one sent within 30 seconds.
        /// </summary>
        public VirtualDriveEventDispatcher VirtualDriveEventDispatcher { get; }
        public IExceedsAllowedFileOperations ExceedsAllowedFileOperations { get; }
        public DeleteFileQuotaExceeded DeleteFileQuotaExceeded { get; }
        public ModifyFileQuotaExceeded ModifyFileQuotaExceeded { get; }

        /// <summary>
        /// Arguments follow the property order, and each is stored exactly as given.
        /// </summary>
        public VirtualDriveFeatures(
            IBlockedFileExtensions blockedFileExtensions,
            IAllowedFileExtensions allowedFileExtensions,
            IMaximumAllowedFileSize maximumAllowedFileSize,
            VirtualDriveBlockedFileTypes virtualDriveBlockedFileTypes,
            OfflineFileTypesController offlineFileTypesController,
            IDirectoryEnumerationFilter directoryEnumerationFilter,
            ILogBlockedFiles logBlockedFiles,
            ServerCallExceptionHandler serverCallExceptionHandler,
            VirtualDriveEventDispatcher virtualDriveEventDispatcher,
            IExceedsAllowedFileOperations exceedsAllowedFileOperations,
            DeleteFileQuotaExceeded deleteFileQuotaExceeded,
            ModifyFileQuotaExceeded modifyFileQuotaExceeded
            )
        {
            BlockedFileExtensions = blockedFileExtensions;
            AllowedFileExtensions = allowedFileExtensions;
            MaximumAllowedFileSize = maximumAllowedFileSize;
            VirtualDriveBlockedFileTypes = virtualDriveBlockedFileTypes;
            OfflineFileTypesController = offlineFileTypesController;
            DirectoryEnumerationFilter = directoryEnumerationFilter;
            LogBlockedFiles = logBlockedFiles;
            ServerCallExceptionHandler = serverCallExceptionHandler;
            VirtualDriveEventDispatcher = virtualDriveEventDispatcher;
            ExceedsAllowedFileOperations = exceedsAllowedFileOperations;
            DeleteFileQuotaExceeded = deleteFileQuotaExceeded;
            ModifyFileQuotaExceeded = modifyFileQuotaExceeded;
        }
    }
