/*
 * Serves a CBFS-mounted virtual drive from a remote file service, working on local cached copies
 * of the files. The constructor builds the service and feature objects, the download and upload
 * controllers and the CBFS settings, and only then attaches the file callbacks, so all of them
 * exist before any callback runs. Create and open pin a FileContext (local stream, open count,
 * write handles) and a per-handle HandleContext behind GCHandle pointers, and take edit locks for
 * Office and PDF files. Read pulls data through a downloader, write feeds an uploader, and cleanup
 * or close completes the upload, drops locks and frees the pointers. Failures become Win32 result
 * codes.
 */
using callback.CBFSConnect;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS.Shell;
using SoldaTo.Client.Windows.Desktop.ElleVio.Utilities;
using AlviZa.CachingServiceBLL.Exceptions;
using AlviZa.FileTransferBLL.DownloadBLL;
using AlviZa.FileTransferBLL.UploadBLL;
using AlviZa.HttpClientBLL.Exceptions;
using AlviZa.HttpClientBLL.Types;
using AlviZa.IOServiceBLL;
using AlviZa.IOServiceBLL.Services;
using AlviZa.LogServiceBLL;
using AlviZa.RaltezaServerBLL;
using AlviZa.SoldaToServerBLL.DTO;
using MwdShare = AlviZa.MwdServerBLL.MwdShare;
using AlviZa.RemoteFileSystemServiceBLL;
using AlviZa.UtilityServiceBLL;
using AlviZa.VirtualDriveBLL;
using AlviZa.VirtualDriveBLL.Contexts;
using AlviZa.VirtualDriveBLL.DriveConstants;
using AlviZa.VirtualDriveBLL.Services.FileLockServiceBLL;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.AllowedFileTypesFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.BlockedFileTypesFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.DirectoryEnumerationFilter;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.ExceedsAllowedFileOperationsFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.LogBlockedFilesFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.MaximumAllowedFileSizeFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.OfflineFileTypesFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.ServerCallExceptionHandlerFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveBlockedFileTypesFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Services.FileLockServiceBLL;
using static AlviZa.VirtualDriveBLL.DriveConstants.VirtualDriveConstants;
using CallbackController = AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.CallbackController;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks
{
    /// <summary>
    /// One instance owns one CBFS object and every callback attached to it. Because SerializeEvents
    /// is set to seOnMultipleThreads and SerializeAccess is off, callbacks for the same file can
    /// run at the same time on different threads. For that reason every seek-then-read or
    /// seek-then-write on a shared cache stream is done inside a lock on that stream. State that is
    /// shared across callbacks lives in the contexts that CBFS hands back on each call, in the
    /// caching and path services, and in the two transfer controllers.
    /// </summary>
    public class VirtualDriveCallbackController
    {
        /// <summary>
        /// These are bit masks that CBCreateFile tests against NTCreateDisposition. A disposition
        /// with either bit set is treated as a create or an overwrite. Such a request then goes
        /// through the stacked-share root check and the create-only steps. For example, a
        /// disposition of 2 sets isCreate, and so does 3, because 3 has the 2 bit set. A
        /// disposition of 1 leaves isCreate false.
        /// </summary>
        private const int NT_FILE_CREATE = 2;
        private const int NT_FILE_OVERWRITE = 4;

        /// <summary>
        /// These action codes are passed to CBFS NotifyDirectoryChange when an upload fails or is
        /// cancelled at close. HandleClose picks the new-file code when FileContext.IsNewFile is
        /// true and the changed-file code otherwise.
        /// </summary>
        private const int NOTIFY_ACTION_NEW_FILE = 2;
        private const int NOTIFY_ACTION_CHANGED_FILE = 3;

        /// <summary>
        /// These are the Win32 error codes that callbacks place in ResultCode. Most of them are
        /// picked by ExceptionToErrorCode from the type of the exception that was caught.
        /// ERROR_INTERNAL_ERROR is the fallback for anything that method does not recognise.
        /// </summary>
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_PATH_NOT_FOUND = 3;
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_INVALID_DRIVE = 15;
        private const int ERROR_SHARING_VIOLATION = 32;
        /// <summary>
        /// CBReadFile returns this code when an active downloader gives back no data for the
        /// requested range. In that case the downloader is also removed.
        /// </summary>
        private const int ERROR_HANDLE_EOF = 38;
        /// <summary>
        /// CBCanFileBeDeleted sets this code when the server still lists children under the
        /// directory that is about to be deleted.
        /// </summary>
        private const int ERROR_DIR_NOT_EMPTY = 145;
        private const int ERROR_OPERATION_ABORTED = 995;
        private const int ERROR_INTERNAL_ERROR = 1359;

        /// <summary>
        /// The CBFS instance is used for the Config calls, the callback subscriptions and the
        /// handle creator process id and name lookups. It also supplies the originator process name
        /// during rename and the IsCBFSVolume test in the clipboard check.
        /// </summary>
        private CBFS _cbfs;
        private readonly VirtualDriveConfiguration _virtualDriveConfiguration;
        private readonly VirtualDriveEvents _virtualDriveEvents;
        /// <summary>
        /// Both sizes start at 1 MiB, and the constructor replaces each with the larger of the
        /// configured value and 1 MiB. For example, a configured 256 KiB gives 1 MiB, and a
        /// configured 4 MiB stays 4 MiB. UploadBufferSize caps the chunk size of the copy loop in
        /// CBReadFile. DownloadBufferSize caps the staging buffer in CBWriteFile when ApiWriteFile5
        /// is off.
        /// </summary>
        private readonly int UploadBufferSize = 1 << 20;
        private readonly int DownloadBufferSize = 1 << 20;

        /// <summary>
        /// Both controllers are keyed by the drive-relative file name, as the Get, GetOrAdd and
        /// Remove calls show. They are created near the end of the constructor. Anything that runs
        /// earlier has to tolerate them being null, which is why the completion action in the
        /// constructor uses a null-conditional call.
        /// </summary>
        private DownloadController _downloadController;
        private UploadController _uploadController;

        /// <summary>
        /// This holds the Services and Features bundles. It is assigned once in the constructor.
        /// Lambdas created before that assignment read it only when they are invoked, and by then
        /// it is set.
        /// </summary>
        public VirtualDriveService VirtualDriveService { get; }

        /// <summary>
        /// The event has no storage of its own: adding or removing a handler goes straight to the
        /// shared VirtualDriveEventDispatcher. Subscribers therefore receive every event raised
        /// through that dispatcher, whether it comes from these callbacks, the upload controller,
        /// the server exception handler or the services.
        /// </summary>
        public event OnVirtualDriveEvent VirtualDriveEventDispatched
        {
            add { VirtualDriveService.Features.VirtualDriveEventDispatcher.VirtualDriveEventDispatched += value; }
            remove { VirtualDriveService.Features.VirtualDriveEventDispatcher.VirtualDriveEventDispatched -= value; }
        }

        /// <summary>
        /// Construction order matters here. The services come first because LogBlockedFiles needs
        /// their AdminUtilsService. The features follow, and then VirtualDriveService. The upload
        /// and download controllers come next, because they read its services. CBFS is configured
        /// and subscribed last, so no callback can see a null controller. A malformed ServerVersion
        /// string makes the Version constructor throw, and the controller is then never built.
        /// </summary>
        public VirtualDriveCallbackController(
            CBFS cbfs,
            IRemoteFileSystemService fileSystemService,
            IOService ioService,
            LogServiceBLL.ILogService logService,
            UtilityServiceBLL.UtilityService utilityService,
            VirtualDriveConfiguration virtualDriveConfiguration,
            VirtualDriveEvents virtualDriveEvents
        )
        {
            _virtualDriveEvents = virtualDriveEvents;
            _virtualDriveConfiguration = virtualDriveConfiguration;

            // This applies the 1 MiB floor described at the field declarations. Values are in
            // bytes, so a configured 2,097,152 keeps 2 MiB and a configured 0 becomes 1,048,576.
            UploadBufferSize = Math.Max(_virtualDriveConfiguration.UploadBufferSize, 1 << 20);
            DownloadBufferSize = Math.Max(_virtualDriveConfiguration.DownloadBufferSize, 1 << 20);

            _cbfs = cbfs;

            // One dispatcher instance is handed to the services, the server exception handler, the
            // feature set and the upload controller. Every user-facing event therefore reaches the
            // same subscribers.
            VirtualDriveEventDispatcher virtualDriveEventDispatcher = new VirtualDriveEventDispatcher();

            // This local function is given to the services before _uploadController has been
            // assigned further down. The null-conditional call makes an early invocation do
            // nothing instead of throwing.
            void Action() => _uploadController?.CompleteLongRunningUploads();

            VirtualDriveServices virtualDriveServices = new VirtualDriveServices(
                virtualDriveConfiguration,
                fileSystemService,
                ioService,
                logService,
                utilityService,
                _virtualDriveEvents,
                virtualDriveEventDispatcher,
                Action
            );

            // The FileProcessService is told about each non-Explorer opener in CBCreateFile and
            // CBOpenFile. When such a process exits, FileProcessExited completes any pending
            // upload, releases the edit lock and drops the downloader for that path.
            virtualDriveServices.FileProcessService.ProcessExited += FileProcessExited;

            // The delete-quota and modify-quota features share one parameter object. It is read
            // from a JSON settings file at a fixed path when the controller is constructed, so
            // both features run on the same limits.
            CallbackController.FileOperationParameters deleteAndModifyFilesParameters =
                CallbackController.FileOperationParameters.CreateFromFile(
                    @"C:\ProgramData\Dalradex\Client\BlockRansomwareSettings.json");

            VirtualDriveFeatures virtualDriveFeatures = new VirtualDriveFeatures(
                BlockedFileTypesFactory.Create(_virtualDriveConfiguration.BlockedFileTypesList),
                AllowedFileTypesFactory.Create(_virtualDriveConfiguration.AllowedFileTypesList),
                MaximumAllowedFileSizeFactory.Create(_virtualDriveConfiguration.MaximumAllowedFileSize),
                new VirtualDriveBlockedFileTypes(_virtualDriveConfiguration.VirtualDriveBlockedFileTypesList),
                new OfflineFileTypesController(_virtualDriveConfiguration.OfflineFileTypesList),
                DirectoryEnumerationFilterFactory.Create(_virtualDriveConfiguration.AllowedSharesList),
                LogBlockedFilesFactory.Create(
                    virtualDriveServices.RemoteFileSystemService.AdminUtilsService,
                    new Version(_virtualDriveConfiguration.ServerConfig.ServerVersion)
                ),
                new ServerCallExceptionHandler(virtualDriveEventDispatcher, _virtualDriveEvents),
                virtualDriveEventDispatcher,
                ExceedsAllowedFileOperationsFactory.Create(
                    ExceedsAllowedFileOperationsParameters.CreateFromFile(),
                    () =>
                    {
                        // This action runs when the allowed file operation count is exceeded. It
                        // stops further counting, shows a taskbar notice and then raises the
                        // log-off event. It reads VirtualDriveService only when it is invoked, by
                        // which time the property has been assigned.
                        VirtualDriveService.Features.ExceedsAllowedFileOperations.Stop();
                        virtualDriveEventDispatcher.Invoke(this,
                            VirtualDriveEventArgs.Create(
                                "Exceeded maximum allowed file operations",
                                VirtualDriveEventType.Information,
                                VirtualDriveEventMessageWindowKind.TaskBar));
                        _virtualDriveEvents.InvokeLogOff();
                    }),
                new CallbackController.DeleteFileQuotaExceeded(deleteAndModifyFilesParameters),
                new CallbackController.ModifyFileQuotaExceeded(deleteAndModifyFilesParameters)
            );

            // From this point the rest of the constructor and every callback reach services and
            // features only through this object.
            VirtualDriveService = new VirtualDriveService(virtualDriveServices, virtualDriveFeatures);

            // SharePoint or OneDrive support changes how the upload controller is built below. It
            // removes the SetFileSize delegate and inverts a boolean flag that is passed to the
            // controller.
            bool sharepointOrOneDriveShare = _virtualDriveConfiguration.ServerConfig.SupportsOneDriveSharePointShares;

            // These thread counts are static, so they apply to every FileDownloader and
            // FileUploader in the process. In ApiWriteFile5 mode uploads are forced onto a single
            // thread whatever the configured count is.
            FileDownloader.NumberOfDownloadThreads = virtualDriveConfiguration.FileTransferNumberOfThreads;
            FileUploader.NumberOfUploadThreads = _virtualDriveConfiguration.ApiWriteFile5
                ? 1
                : virtualDriveConfiguration.FileTransferNumberOfThreads;

            // This stays null unless SupportsDirectUploads is set, and in that case the upload
            // controller receives no direct-upload action.
            Func<FileUploadModel, Task<DateTime>> uploadAction = null;

            if (_virtualDriveConfiguration.SupportsDirectUploads)
            {
                // This is the direct upload with a server-side safety copy. For an existing file,
                // a backup copy is made on the server when an upload link can be obtained. The
                // file is then uploaded. Afterwards the backup is restored on failure or cancel,
                // or deleted on success. For a new file that failed or was cancelled, the
                // partially uploaded file is deleted instead.
                uploadAction = async (model) =>
                {
                    if (!model.IsNewFile)
                    {
                        try
                        {
                            if (await VirtualDriveService.Services.RemoteFileSystemService.FileService
                                    .GetUploadLink(model))
                            {
                                // The backup name is built from the target's directory, its name,
                                // an underscore, the first six characters of a new GUID and the
                                // original extension. For example, \Docs\report.docx becomes
                                // \Docs\report_ab12cd.docx, which keeps the extension so the
                                // backup has the same type as the target.
                                model.ServerBackupPath =
                                    Path.GetDirectoryName(model.ServerFilePath) + @"\" +
                                    Path.GetFileNameWithoutExtension(model.ServerFilePath) + "_" +
                                    Guid.NewGuid().ToString().Substring(0, 6) +
                                    Path.GetExtension(model.ServerFilePath);

                                // If the server copy throws, the catch below clears
                                // ServerBackupPath. The upload then goes ahead with no backup, and
                                // nothing is restored afterwards.
                                VirtualDriveService.Services.RemoteFileSystemService.FileService.CopyFile(
                                    model.ServerFilePath,
                                    model.ServerBackupPath);

                                if (Log.IsDetailed())
                                {
                                    Log.LogInformation(
                                        $"UploadFileDirectAsync, Created backup: {model.ServerBackupPath}");
                                }
                            }
                            else
                            {
                                Log.LogWarning(
                                    $"UploadFileDirectAsync, unable to get upload link: {model.ServerBackupPath}");
                            }
                        }
                        catch (Exception e)
                        {
                            Log.LogWarning(
                                $"UploadFileDirectAsync, Creating backup: {model.ServerBackupPath}, {Log.ExceptionToString(e)}");
                            // Clearing the path makes hasBackup false later on. A failed upload of
                            // this file then falls through to neither restore nor delete, because
                            // IsNewFile is false here.
                            model.ServerBackupPath = null;
                        }
                    }

                    // The returned time drives the cache update at the end. A default value means
                    // no cached write time is changed.
                    DateTime lastWriteTimeUtc = await VirtualDriveService.Services.RemoteFileSystemService.FileService
                        .UploadFileAsync(model);

                    // Four outcomes are handled. Failure with a backup moves the backup back onto
                    // the target path. Failure of a new file without a backup deletes the target.
                    // Success with a backup deletes the backup. Success without a backup needs
                    // nothing. A failure is a user cancel or any non-zero FailureCount.
                    bool cancelledOrError = model.Cancelled || model.FailureCount != 0;
                    bool hasBackup = !string.IsNullOrEmpty(model.ServerBackupPath);
                    if (cancelledOrError || hasBackup)
                    {
                        if (cancelledOrError)
                        {
                            if (hasBackup)
                            {
                                try
                                {
                                    // This restores the backup by moving it back onto the original
                                    // server path. If the move throws, only a warning is logged
                                    // and the failure result stands.
                                    VirtualDriveService.Services.RemoteFileSystemService.FileService
                                        .MoveFile(model.ServerBackupPath, model.ServerFilePath);
                                    if (Log.IsDetailed())
                                    {
                                        Log.LogInformation(
                                            $"UploadFileDirectAsync, Restored from backup: {model.ServerBackupPath}, Cancelled by user: {model.Cancelled}");
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.LogWarning(
                                        $"UploadFileDirectAsync, Restoring from backup: {model.ServerBackupPath}, Cancelled by user: {model.Cancelled}, {Log.ExceptionToString(e)}");
                                }
                            }
                            else if (model.IsNewFile)
                            {
                                try
                                {
                                    // A cancelled or failed upload of a file that did not exist
                                    // before is removed from the server rather than left partially
                                    // written.
                                    VirtualDriveService.Services.RemoteFileSystemService.FileService.DeleteFile(
                                        model.ServerFilePath);
                                    if (Log.IsDetailed())
                                    {
                                        Log.LogInformation(
                                            $"UploadFileDirectAsync, Deleted: {model.ServerFilePath}, Cancelled by user: {model.Cancelled}");
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.LogWarning(
                                        $"UploadFileDirectAsync, Deleting: {model.ServerFilePath}, Cancelled by user: {model.Cancelled}, {Log.ExceptionToString(e)}");
                                }
                            }
                        }
                        else if (hasBackup)
                        {
                            try
                            {
                                // After a successful upload the safety copy is no longer needed.
                                // An error while deleting it is only logged.
                                VirtualDriveService.Services.RemoteFileSystemService.FileService
                                    .DeleteFile(model.ServerBackupPath);
                                if (Log.IsDetailed())
                                {
                                    Log.LogInformation(
                                        $"UploadFileDirectAsync, Deleted backup: {model.ServerBackupPath}, Cancelled by user: {model.Cancelled}");
                                }
                            }
                            catch (Exception e)
                            {
                                Log.LogWarning(
                                    $"UploadFileDirectAsync, Deleting backup: {model.ServerBackupPath}, Cancelled by user: {model.Cancelled}, {Log.ExceptionToString(e)}");
                            }
                        }

                        // This is reached in every branch that had a backup or a failure. From
                        // here on the model never refers to a backup path.
                        model.ServerBackupPath = null;
                    }

                    // The cached last write time is replaced only when the upload reported a time
                    // and the path is already in the metadata cache. The value is converted to UTC
                    // before it is stored.
                    if (lastWriteTimeUtc != default && VirtualDriveService.Services.CachingService
                            .GetVirtualFileSystemInfo(model.ServerFilePath, out VirtualFileSystemInfo info))
                    {
                        if (Log.IsDetailed())
                        {
                            Log.LogInformation(
                                $"UploadFileAsync, {model.SimplifiedLocalFilePath}, lastWrite: {info.LastWriteTimeUtc} => {lastWriteTimeUtc}");
                        }

                        info.LastWriteTimeUtc = lastWriteTimeUtc.ToUniversalTime();
                    }

                    return lastWriteTimeUtc;
                };
            }

            // These static transfer sizes take the configured byte values as given, while the
            // instance fields above were raised to at least 1 MiB.
            FileDownloader.DownloadBufferSize = virtualDriveConfiguration.DownloadBufferSize;
            FileUploader.UploadBufferSize = virtualDriveConfiguration.UploadBufferSize;

            // Downloads read ranges through the remote file service's Read method and record their
            // progress in the shared caching service.
            _downloadController = new DownloadController(
                VirtualDriveService.Services.RemoteFileSystemService.FileService.Read,
                VirtualDriveService.Services.CachingService);

            // The write delegate passed here calls the remote Write and then purges cancelled
            // uploads after every chunk. It refers to _uploadController, which this same statement
            // assigns, and that works only because the delegate runs later. SetFileSize is
            // withheld in ApiWriteFile5 mode and for SharePoint or OneDrive shares. For those
            // shares the boolean flag is passed as false.
            _uploadController = new UploadController(
                Log.LogInformation,
                (model, data, position, totalBytesToWrite) =>
                {
                    VirtualDriveService.Services.RemoteFileSystemService.FileService.Write(model, data, position,
                        totalBytesToWrite);
                    _uploadController.RemoveCancelledUploads();
                },
                VirtualDriveService.Services.RemoteFileSystemService.FileService.CopyFile,
                uploadAction,
                (_virtualDriveConfiguration.ApiWriteFile5 || sharepointOrOneDriveShare)
                    ? null
                    : VirtualDriveService.Services.RemoteFileSystemService.FileService.SetFileSize,
                VirtualDriveService.Services.IoService.PathService,
                VirtualDriveService.Services.CachingService,
                !sharepointOrOneDriveShare,
                virtualDriveEventDispatcher);

            // The CBFS Config strings set the sector and cluster sizes, write-through and
            // purge-on-close caching, and fast rename. They are applied before any callback is
            // attached.
            _cbfs.Config("SectorSize=512");
            _cbfs.Config("FileCachePolicyWriteThrough=True");
            _cbfs.Config("FileCachePolicyPurgeOnClose=True");
            _cbfs.Config("FastRenameMove=True");
            _cbfs.Config("ClusterSize=16384");

            // With FireAllOpenCloseEvents on, CBOpenFile and CBCloseFile fire for every handle.
            // FileContext.OpenCount is raised on each open and lowered on each close, so it
            // depends on seeing every handle.
            _cbfs.FireAllOpenCloseEvents = true;
            _cbfs.UseAlternateDataStreams = false;
            // CBFS's own caches for missing files and metadata are disabled. This class keeps that
            // knowledge itself, in CachingService and in the PathService file-not-found set.
            // SerializeAccess is off and events may arrive on several threads, which is why the
            // shared streams are locked.
            _cbfs.NonExistentFilesCacheEnabled = false;
            _cbfs.MetadataCacheEnabled = false;
            _cbfs.SerializeAccess = false;
            _cbfs.SerializeEvents = CBFSSerializeEvents.seOnMultipleThreads;
            // The driver enforces the same size limit that the MaximumAllowedFileSize feature is
            // built from.
            _cbfs.MaxFileSize = _virtualDriveConfiguration.MaximumAllowedFileSize;
            _cbfs.UseFileIds = false;
            _cbfs.UseObjectIds = false;
            // Volume-level callbacks are handled by small dedicated objects. File info and
            // directory enumeration come from factories that share this configuration and
            // VirtualDriveService. The remaining file callbacks are methods of this class.
            _cbfs.OnMount += new CBMount().Mount;
            _cbfs.OnUnmount += new CBUnmount().Unmount;
            _cbfs.OnGetVolumeSize += new CBGetVolumeSize(_virtualDriveConfiguration, VirtualDriveService, virtualDriveEvents).GetVolumeSize;
            _cbfs.OnGetVolumeLabel += new CbGetVolumeLabel().CBGetVolumeLabel;
            _cbfs.OnSetVolumeLabel += new CbSetVolumeLabel().CBSetVolumeLabel;
            _cbfs.OnGetVolumeId += new CbGetVolumeId().CBGetVolumeId;
            _cbfs.OnCreateFile += CBCreateFile;
            _cbfs.OnOpenFile += CBOpenFile;

            _cbfs.OnCloseFile += CBCloseFile;
            _cbfs.OnGetFileInfo += GetFileInfo.GetFileInfoFactory
                .Create(_virtualDriveConfiguration, VirtualDriveService).Invoke;
            _cbfs.OnEnumerateDirectory += EnumerateDirectory.EnumerateDirectoryFactory
                .Create(_virtualDriveConfiguration, VirtualDriveService).Invoke;
            _cbfs.OnCloseDirectoryEnumeration += CBCloseDirectoryEnumeration;
            _cbfs.OnSetAllocationSize += CBSetAllocationSize;
            _cbfs.OnSetFileSize += CBSetFileSize;
            _cbfs.OnSetFileAttributes += CBSetFileAttributes;
            _cbfs.OnCanFileBeDeleted += CBCanFileBeDeleted;
            _cbfs.OnDeleteFile += CBDeleteFile;
            _cbfs.OnRenameOrMoveFile += CBRenameOrMoveFile;
            _cbfs.OnReadFile += CBReadFile;
            _cbfs.OnWriteFile += CBWriteFile;
            _cbfs.OnCleanupFile += CBCleanupFile;
        }

        /// <summary>
        /// Three stores are cleared together: the metadata cache, the set of paths known to be
        /// missing, and the contents of the local cache directory starting at its root (the empty
        /// relative path). All three are cleared so that none of them describes files the others no
        /// longer hold.
        /// </summary>
        public void ClearCache()
        {
            VirtualDriveService.Services.CachingService.ClearCache();
            VirtualDriveService.Services.IoService.PathService.RemoveAllFileNotFound();
            VirtualDriveService.Services.IoService.DirectoryService.DeleteContents(string.Empty, true);
        }

        /// <summary>
        /// This handles a new handle on a path that CBFS has no context for yet. Directories are
        /// created on the server and then mirrored locally. A file is checked against the extension
        /// rules, locked if needed, opened as a local cache stream and registered in the metadata
        /// cache. Each failure is turned into a user notice and a Win32 result code, and no context
        /// is returned.
        /// </summary>
        private void CBCreateFile(object sender, CBFSCreateFileEventArgs e)
        {
            FileSystemRights desiredAccess = (FileSystemRights) e.DesiredAccess;
            FileShare shareMode = (FileShare) e.ShareMode;
            CBFileAttributes attributes = (CBFileAttributes) e.Attributes;

            // isWriteRight looks only at the data, append, EA and attribute write bits. The
            // handle's IsWriteHandle further down uses CBFileAccess.WriteAny instead.
            bool isWriteRight = isWriteRightRequested((CBFileAccess) e.DesiredAccess);
            bool isCreate = (e.NTCreateDisposition & NT_FILE_CREATE) > 0 ||
                            (e.NTCreateDisposition & NT_FILE_OVERWRITE) > 0;

            // A path whose parent is "\" sits directly on the drive root. For example, \new.txt
            // gives the parent "\" and is refused when stacked shares are configured, while
            // \Docs\new.txt gives \Docs and goes through. The notice is shown without repetition,
            // and the result is access denied.
            if (isCreate && Path.GetDirectoryName(e.FileName) == @"\" &&
                _virtualDriveConfiguration.StackedShares?.Any() == true)
            {
                VirtualDriveService.Features.VirtualDriveEventDispatcher.InvokeWithoutMessageRepetition(
                    this,
                    VirtualDriveEventArgs.Create(
                        "Can not create files or directories on the root of a drive with stacked shares",
                        VirtualDriveEventType.Error,
                        VirtualDriveEventMessageWindowKind.TaskBar));
                e.ResultCode = ERROR_ACCESS_DENIED;
                return;
            }

            // When detailed logging is off, only a one-line record of creates and write opens is
            // written here. When it is on, the fuller records further down take its place.
            if (!Log.IsDetailed() && (isCreate || isWriteRight))
            {
                Log.LogInformation($"File {(isCreate ? "created" : "opened")}, FileName: {_virtualDriveConfiguration.ShareName}{e.FileName}");
            }

            try
            {
                // For a directory nothing is opened locally. Only a create disposition causes
                // work, first on the server and then in the local mirror. If the server refuses,
                // the InvalidOperationException is caught below, shown to the user and mapped to
                // ERROR_INTERNAL_ERROR.
                bool isDirectory = attributes.HasFlag(CBFileAttributes.Directory);
                FileContext context = new FileContext { IsFile = !isDirectory };
                if (isDirectory)
                {
                    if (isCreate)
                    {
                        if (!VirtualDriveService.Services.RemoteFileSystemService.DirectoryService.CreateDirectory(
                                e.FileName))
                        {
                            throw new InvalidOperationException(
                                $"Can not create directory {_virtualDriveConfiguration.ShareName}{e.FileName}");
                        }

                        VirtualDriveService.Services.IoService.DirectoryService.CreateDirectory(e.FileName);

                        if (Log.IsDetailed())
                        {
                            Log.LogInformation(
                                $"CbCreateFile, Directory: {_virtualDriveConfiguration.ShareName}{e.FileName}, DesiredAccess: {desiredAccess}, ShareMode: {shareMode}");
                        }

                        // By this point the directory already exists on the server and locally. A
                        // failure to fetch its metadata is therefore only logged and does not fail
                        // the create.
                        try
                        {
                            VirtualFileSystemInfo info = VirtualDriveService.Services.RemoteFileSystemService
                                .DirectoryService.GetDirectoryInfo(e.FileName);
                            if (info == null)
                            {
                                Log.LogWarning($"CBCreateFile, Directory: {e.FileName}, GetDirectoryInfo() failed");
                            }
                            else
                            {
                                VirtualDriveService.Services.CachingService.AddVirtualDirectorySystemInfo(e.FileName,
                                    info);
                                // The directory goes into the cache, and the path is removed from
                                // the missing-file set, so later lookups do not report it as
                                // absent.
                                VirtualDriveService.Services.IoService.PathService.RemoveFileNotFound(e.FileName);
                            }
                        }
                        catch (Exception e1)
                        {
                            Log.LogException(e1, $"CBCreateFile, Directory: {e.FileName}");
                        }
                    }
                }
                else
                {
                    // The helper skips temp files and .exe names. Otherwise it throws for blocked
                    // extensions or extensions outside the allowed list, and each is caught below
                    // with its own message.
                    ThrowExceptionIfExtensionIsBlockedOrFileSizeExceeded(e.FileName,
                        VirtualDriveService.Services.IoService.PathService.GetExtension(e.FileName));

                    // With DisplayShortcuts set, any .lnk name, compared case-insensitively, is
                    // refused. The UnauthorizedAccessException falls to the general catch, which
                    // maps it to ERROR_ACCESS_DENIED.
                    if (_virtualDriveConfiguration.DisplayShortcuts &&
                        Path.GetExtension(e.FileName).Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                    {
                        VirtualDriveService.Features.VirtualDriveEventDispatcher.Invoke(this,
                            VirtualDriveEventArgs.Create(
                                "Creation of shortcuts is disabled on the server\nPlease contact your system administrator",
                                VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                        throw new UnauthorizedAccessException();
                    }

                    // Paths that PathService classes as Windows system files skip edit locking
                    // here. Later callbacks use the same test to keep such files away from the
                    // server.
                    bool isWindowsSystemFile =
                        VirtualDriveService.Services.IoService.PathService.IsWindowsSystemFile(e.FileName);

                    VirtualFileSystemInfo info = null;

                    CBFileAccess access = (CBFileAccess) e.DesiredAccess;

                    // One HandleContext is made per CBFS handle, recording the creating process id
                    // and file name and whether WriteAny access was asked for. It is pinned with
                    // GCHandle.Alloc and passed to CBFS as an IntPtr. HandleClose frees it when
                    // the handle closes.
                    HandleContext handleContext = new HandleContext
                    {
                        ProcessId = _cbfs.GetHandleCreatorProcessId(e.HandleInfo),
                        ProcessName = Path.GetFileName(_cbfs.GetHandleCreatorProcessName(e.HandleInfo)),
                        IsWriteHandle = (access & CBFileAccess.WriteAny) != 0
                    };

                    e.HandleContext = GCHandle.ToIntPtr(GCHandle.Alloc(handleContext));

                    if (Log.IsDetailed())
                    {
                        Log.LogInformation(
                            $"CbCreateFile, FileName: {_virtualDriveConfiguration.ShareName + e.FileName}, DesiredAccess: {desiredAccess}, ShareMode: {shareMode}, OpenCount: {context.OpenCount}, Ctx: {context.GetHashCode()}, Process: {handleContext.ProcessName}, Handle: {e.HandleInfo}");
                    }

                    // An edit lock is taken only when an existing Office or PDF file is opened for
                    // writing by a process other than Explorer, and never for a create.
                    // IsFileLockedByMe is checked first so the user's own lock is not requested
                    // twice. A CanLockFile refusal or a LockFile failure throws
                    // FileIsLockedException, which ends as ERROR_SHARING_VIOLATION.
                    if (!isWindowsSystemFile && !handleContext.IsExplorer() && !isCreate && handleContext.IsWriteHandle)
                    {
                        bool isPdfFile = PathService.IsPdfFile(e.FileName);
                        bool isOfficeFile = PathService.IsOfficeFile(e.FileName);
                        if (isPdfFile || isOfficeFile)
                        {
                            FileLockService fileLockService = VirtualDriveService.Services.FileLockService;
                            if (!fileLockService.IsFileLockedByMe(e.FileName))
                            {
                                if (!fileLockService.CanLockFile(e.FileName))
                                {
                                    throw FileIsLockedException.Create(e.FileName);
                                }

                                if (Log.IsDetailed())
                                {
                                    VirtualDriveService.Services.LogService.TraceInformation(
                                        $"CBCreateFile, LockFile: {_virtualDriveConfiguration.ShareName + e.FileName}, Access: {access}, Handle: {e.HandleInfo}, Process: {handleContext.ProcessName}");
                                }

                                bool ok = fileLockService.LockFile(e.FileName, FileShare.None, true, false);
                                if (!ok)
                                    throw FileIsLockedException.Create(e.FileName);
                            }
                        }
                    }

                    // A created path exists from now on, so it is taken out of the missing-file
                    // set.
                    if (isCreate)
                    {
                        VirtualDriveService.Services.IoService.PathService.RemoveFileNotFound(e.FileName);
                    }

                    // Registering the opener lets FileProcessExited complete uploads and release
                    // locks for this path when that process ends. Explorer handles are left out.
                    if (!handleContext.IsExplorer())
                    {
                        VirtualDriveService.Services.FileProcessService.Open(e.FileName, (int) handleContext.ProcessId);
                    }

                    // The local cache file is opened for read and write and kept in the context.
                    // Read, write, set-size and rename all use this stream. HandleClose either
                    // closes it or hands it over to an active downloader.
                    context.hStream =
                        VirtualDriveService.Services.IoService.FileService.OpenOrCreateFile(e.FileName,
                            FileAccess.ReadWrite);
                    context.LocalFileName = VirtualDriveService.Services.IoService.FileService.GetFileInfo(e.FileName)
                        .FullName;

                    // The metadata is built from the local file and then stamped with the provider
                    // type and the upload-session flag. GetFileInfoFromServer is set to false and
                    // the refresh time to now. Adding it to the cache makes later lookups find the
                    // file before the server has it.
                    info = VirtualDriveService.Services.IoService.FileService.GetVirtualFileSystemInfo(e.FileName);

                    info.ProviderType = VirtualDriveService.Services.CachingService.GetProviderType(e.FileName);
                    info.CanCreateUploadSession = CanCreateUploadSession(e.FileName);
                    info.GetFileInfoFromServer = false;
                    info.LastRefreshTimeUtc = DateTime.UtcNow;

                    VirtualDriveService.Services.CachingService.AddVirtualFileSystemInfo(e.FileName, info);

                    // A path that is created again is no longer treated as a locally moved file.
                    VirtualDriveService.Services.IoService.PathService.RemoveLocallyMovedFile(e.FileName);

                    // IsNewFile is set for every file that reaches this callback, whether or not
                    // isCreate is true. CBReadFile then reads it from the local stream only.
                    // HandleClose may create it empty on the server, and uploaders are told it is
                    // new.
                    context.IsNewFile = true;
                    context.CreationTimeUtc = info.CreationTimeUtc;
                    // In ApiWriteFile5 mode the path is listed as new. CBSetFileAttributes then
                    // skips server attribute calls for it, and HandleClose removes it from the
                    // list when the file closes without data to upload.
                    if (_virtualDriveConfiguration.ApiWriteFile5)
                    {
                        VirtualDriveService.Services.IoService.PathService.AddNewFile(e.FileName);
                    }
                }

                // This applies to both files and directories. HandleClose does not read the flag,
                // but other callbacks consult it, such as the attribute path in
                // CBSetFileAttributes.
                context.DeleteOnClose = attributes.HasFlag(CBFileAttributes.DeleteOnClose);

                // The context is pinned and handed to CBFS. HandleClose frees it on the close that
                // sees OpenCount 1, and on earlier closes it only decrements.
                e.FileContext = GCHandle.ToIntPtr(GCHandle.Alloc(context));

                // The increment happens after pinning, so the count includes this first handle. A
                // later CBOpenFile on the same path finds this context and increments it again.
                context.IncrementCounter();
            }
            catch (AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.BlockedFileTypesFeature.FileExtensionIsBlockedException exc)
            {
                // Blocked-extension attempts are reported to the server through the
                // LogBlockedFiles feature before the user is told. For CBCreateFile the mapping
                // gives ERROR_ACCESS_DENIED.
                VirtualDriveService.Features.LogBlockedFiles.Log(e.FileName);
                VirtualDriveService.Features.VirtualDriveEventDispatcher.InvokeWithoutMessageRepetition(this,
                    VirtualDriveEventArgs.Create(
                        "Can not create file " + _virtualDriveConfiguration.ShareName + e.FileName +
                        " because file extension is blocked",
                        VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                e.ResultCode = ExceptionToErrorCode(Callback.CBCreateFile, e.FileName, exc);
            }
            catch (FileExtensionIsNotAllowed exc)
            {
                Log.LogException(exc, "CBCreateFile");
                VirtualDriveService.Features.VirtualDriveEventDispatcher.InvokeWithoutMessageRepetition(this,
                    VirtualDriveEventArgs.Create(
                        "Can not create file " + _virtualDriveConfiguration.ShareName + e.FileName +
                        " because file extension is not in the allowed list",
                        VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                // An extension outside the allowed list is mapped to ERROR_ACCESS_DENIED, but only
                // because the callback here is CBCreateFile.
                e.ResultCode = ExceptionToErrorCode(Callback.CBCreateFile, e.FileName, exc);
            }
            catch (AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveBlockedFileTypesFeature.FileExtensionIsBlockedException exc)
            {
                Log.LogException(exc, "CBCreateFile");
                VirtualDriveService.Features.VirtualDriveEventDispatcher.InvokeWithoutMessageRepetition(this,
                    VirtualDriveEventArgs.Create(
                        "Can not create " + _virtualDriveConfiguration.ShareName + e.FileName +
                        " because file extension is blocked on the virtual drive",
                        VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                // This exception type has the same name as the one in the first catch but comes
                // from the virtual-drive feature namespace. It gets its own message and is also
                // mapped to access denied.
                e.ResultCode = ExceptionToErrorCode(Callback.CBCreateFile, e.FileName, exc);
            }
            catch (FileIsLockedException exc)
            {
                Log.LogException(exc,
                    "CBCreateFile, FileName: " + _virtualDriveConfiguration.ShareName + e.FileName);
                // For Office files the lock message is shown in a message box. The local owner
                // file that OwnerPathFromOfficePath derives is then deleted if it exists. Other
                // files get a taskbar notice instead. Both paths end with ERROR_SHARING_VIOLATION.
                if (PathService.IsOfficeFile(e.FileName))
                {
                    VirtualDriveService.Features.VirtualDriveEventDispatcher.InvokeWithoutMessageRepetition(this,
                        VirtualDriveEventArgs.Create(exc.Message,
                            VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.MessageBox));
                    string ownerPath = OwnerPathFromOfficePath(e.FileName);
                    if (ownerPath.Length > 0 &&
                        VirtualDriveService.Services.IoService.FileService.GetVirtualFileSystemInfo(ownerPath)
                            ?.Exists == true)
                    {
                        VirtualDriveService.Services.IoService.FileService.DeleteFile(ownerPath);
                    }
                }
                else
                {
                    VirtualDriveService.Features.VirtualDriveEventDispatcher.Invoke(this,
                        VirtualDriveEventArgs.Create(
                            "Can not create " + _virtualDriveConfiguration.ShareName + e.FileName +
                            " because this file is locked for editing on the virtual drive",
                            VirtualDriveEventType.Information, VirtualDriveEventMessageWindowKind.TaskBar));
                }

                e.ResultCode = ExceptionToErrorCode(Callback.CBCreateFile, e.FileName, exc);
            }
            catch (InvalidOperationException exc)
            {
                Log.LogException(exc, "CBCreateFile");
                VirtualDriveService.Features.VirtualDriveEventDispatcher.InvokeWithoutMessageRepetition(this,
                    VirtualDriveEventArgs.Create(exc.Message,
                        VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                e.ResultCode = ExceptionToErrorCode(Callback.CBCreateFile, e.FileName, exc);
            }
            catch (RaltezaHttpClientException e1)
            {
                // The HTTP exception message may carry serialized server content. When it cannot
                // be read, the fallback text naming the file is used. For this callback the result
                // is ERROR_INTERNAL_ERROR.
                HttpServerContent content = VirtualDriveService.Services.UtilityService
                    .TryDeserializeObjectOrAssignDefault(e1.Message,
                        HttpServerContent.Create("Server Error: Can not create file " +
                                                 _virtualDriveConfiguration.ShareName + e.FileName));
                Log.LogException(e1, "CBCreateFile: " + content.GetUserReadableMessage());
                VirtualDriveService.Features.VirtualDriveEventDispatcher.Invoke(this,
                    VirtualDriveEventArgs.Create(content.GetUserReadableMessage(),
                        VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                e.ResultCode = ExceptionToErrorCode(Callback.CBCreateFile, e.FileName, e1);
            }
            catch (Exception exc)
            {
                // Anything not caught above is logged and mapped by exception type. For example,
                // an UnauthorizedAccessException gives ERROR_ACCESS_DENIED and an IOException
                // wrapping a Win32Exception gives that inner native code.
                Log.LogException(exc, "CBCreateFile");
                e.ResultCode = ExceptionToErrorCode(Callback.CBCreateFile, e.FileName, exc);
            }
        }

        /// <summary>
        /// This is the non-throwing counterpart used by CBOpenFile for attribute-only probes. It
        /// shows taskbar information for blocked extensions, for extensions outside the allowed
        /// list and for oversized files, without failing the open. Temp files, null extensions and
        /// .exe in any case, for example .EXE, return at once.
        /// </summary>
        private void ShowInfoIfExtensionIsBlockedOrFileSizeExceeded(string fileName, string extension,
            bool exceedFileSize = false)
        {
            if (VirtualDriveService.Services.IoService.PathService.IsTempFile(fileName))
                return;

            if (extension == null || extension.ToLower() == ".exe")
                return;

            VirtualDriveService.Features.BlockedFileExtensions.ExecuteActionIfFileExtensionIsBlocked(extension, () =>
            {
                VirtualDriveService.Features.VirtualDriveEventDispatcher.Invoke(this,
                    VirtualDriveEventArgs.Create("Can not open file because file extension is blocked",
                        VirtualDriveEventType.Information, VirtualDriveEventMessageWindowKind.TaskBar));
            });
            VirtualDriveService.Features.AllowedFileExtensions.ExecuteActionIfFileExtensionIsNotInAllowedList(
                extension, () =>
                {
                    VirtualDriveService.Features.VirtualDriveEventDispatcher.Invoke(this,
                        VirtualDriveEventArgs.Create(
                            "Can not open file because file extension is not in the allowed list",
                            VirtualDriveEventType.Information, VirtualDriveEventMessageWindowKind.TaskBar));
                });
            if (exceedFileSize)
            {
                VirtualDriveService.Features.VirtualDriveEventDispatcher.Invoke(this,
                    VirtualDriveEventArgs.Create(
                        "Can not open file because file size exceeds maximum allowed file size limit",
                        VirtualDriveEventType.Information, VirtualDriveEventMessageWindowKind.TaskBar));
            }
        }

        /// <summary>
        /// The blocked list is checked before the allowed list. An extension that fails both
        /// therefore raises the blocked exception and its message. The same temp-file, null and
        /// .exe exclusions apply as in the non-throwing version.
        /// </summary>
        private void ThrowExceptionIfExtensionIsBlockedOrFileSizeExceeded(string fileName, string extension)
        {
            if (VirtualDriveService.Services.IoService.PathService.IsTempFile(fileName))
                return;

            if (extension == null || extension.ToLower() == ".exe")
                return;

            VirtualDriveService.Features.BlockedFileExtensions.ThrowExceptionIfFileExtensionIsBlocked(extension);
            VirtualDriveService.Features.AllowedFileExtensions.ThrowExceptionIfFileExtensionIsNotInAllowedList(
                extension);
        }

        /// <summary>
        /// HandleClose may free either context and reset its pointer. The values are copied into
        /// locals, passed by ref and written back, so CBFS receives IntPtr.Zero for anything that
        /// was freed.
        /// </summary>
        private void CBCloseFile(object sender, CBFSCloseFileEventArgs e)
        {
            IntPtr fileContext = e.FileContext;
            IntPtr handleContext = e.HandleContext;
            HandleClose(sender, e.FileName, ref fileContext, ref handleContext, e.HandleInfo, e.PendingDeletion, true);
            e.FileContext = fileContext;
            e.HandleContext = handleContext;
        }

        /// <summary>
        /// Cleanup passes pendingDeletion as false and fileClosing as false. Upload completion and
        /// lock release can happen here, but neither context is decremented or freed until the
        /// matching close.
        /// </summary>
        private void CBCleanupFile(object sender, CBFSCleanupFileEventArgs e)
        {
            bool pendingDeletion = false;
            IntPtr fileContext = e.FileContext;
            IntPtr handleContext = e.HandleContext;
            HandleClose(sender, e.FileName, ref fileContext, ref handleContext, e.HandleInfo, pendingDeletion, false);
            e.FileContext = fileContext;
            e.HandleContext = handleContext;
        }

        /// <summary>
        /// This is shared by cleanup and close, and works in two stages. The first stage, for files
        /// only, runs on the last write handle, the last open or an explicit PDF close. It finishes
        /// or fails the upload, or creates an empty file on the server, and releases Office or PDF
        /// locks at OpenCount 1. The second stage, on close only, decrements the context or frees
        /// it along with its stream, and frees the handle context.
        /// </summary>
        private void HandleClose(
            object sender,
            string fileName,
            ref IntPtr fileContext,
            ref IntPtr handleContext,
            long handleInfo,
            bool pendingDeletion,
            bool fileClosing)
        {
            String callbackName = fileClosing ? "CBCloseFile" : "CBCleanupFile";
            FileContext context = FileContext.FileContextFromPointer(fileContext);
            HandleContext open_context = HandleContext.HandleContextFromPointer(handleContext);

            bool show_result = false;
            if (context != null && context.IsFile)
            {
                bool since_close_requested = false;
                if (Log.IsDetailed() && context.IsFile && open_context != null && open_context.IsWriteHandle)
                {
                    Log.LogInformation(
                        $"{callbackName}, FileName: {_virtualDriveConfiguration.ShareName + fileName}, OpenCount: {context.OpenCount}, Handle: {handleInfo}, Process: {(open_context != null ? open_context.ProcessName : null)}");
                }

                bool last_write_handle = false;
                if (open_context != null)
                {
                    // The key is (process id, CBFS handle), the same pair that CBWriteFile,
                    // CBSetFileSize and CBSetFileAttributes add. For example, when two handles
                    // wrote, the first close removes one key and leaves one, so the result is
                    // false, and the second close empties the set and gives true.
                    var key = (open_context.ProcessId, handleInfo);
                    last_write_handle = context.WriteHandles.Remove(key) && context.WriteHandles.Count == 0;
                }

                bool isPdf = PathService.IsPdfFile(fileName);
                bool isExplorer = open_context?.IsExplorer() == true;
                // A PDF handle from a process other than Explorer, outside the storage-API paths,
                // finishes its upload on its own close, without waiting for the last handle.
                bool pdf_explicit_close = isPdf && !isExplorer && !_virtualDriveConfiguration.IsPathStorageApi(fileName);
                if (last_write_handle || context.OpenCount == 1 || pdf_explicit_close)
                {
                    // The flag is read and cleared before any upload work. When cleanup and then
                    // close both reach this point, only the first one uploads.
                    bool hasDataToUpload = context.HasDataToUpload;
                    context.HasDataToUpload = false;

                    bool isWindowsSystemFile = VirtualDriveService.Services.IoService.PathService.IsWindowsSystemFile(fileName);
                    if (hasDataToUpload && !isWindowsSystemFile)
                    {
                        show_result = true;

                        // No uploader means nothing was queued for this path. The data branch then
                        // skips both completion and cache refresh.
                        if (_uploadController.Get(fileName, out FileUploader uploader))
                        {
                            if (Log.IsDetailed())
                            {
                                Log.LogInformation(
                                    $"{callbackName}, Release, completing write, FileName: {_virtualDriveConfiguration.ShareName + fileName}, Process: {(open_context != null ? open_context.ProcessName : null)}");
                            }

                            // A pending deletion or a cancelled upload skips WriteEnd. Removal
                            // still happens below.
                            if (pendingDeletion || uploader.FileInfo.Cancelled)
                            {
                                since_close_requested = true;
                            }
                            else if (!uploader.AllowQueueUpload)
                            {
                                // When the written file matches a file on the clipboard, the
                                // uploader is given the source path and the cached times are
                                // reset. Otherwise, for a direct-upload capable file, only the
                                // non-zero creation and write times captured from
                                // CBSetFileAttributes are passed to the uploader.
                                string clipboardSourcePath = null;
                                if (IsOnClipboard(fileName, ref clipboardSourcePath, context.LastWriteTimeUtc, true, true))
                                {
                                    uploader.FileInfo.ClipboardSourcePath = clipboardSourcePath;
                                    context.CreationTimeUtc = context.LastWriteTimeUtc = ZERO_FILETIME;
                                }
                                else if (_virtualDriveConfiguration.SupportsDirectUploads && uploader.FileInfo.CanCreateUploadSession)
                                {
                                    if (context.CreationTimeUtc != ZERO_FILETIME)
                                    {
                                        uploader.FileInfo.CreationTimeUtc = context.CreationTimeUtc;
                                    }

                                    if (context.LastWriteTimeUtc != ZERO_FILETIME)
                                    {
                                        uploader.FileInfo.LastWriteTimeUtc = context.LastWriteTimeUtc;
                                    }

                                    context.CreationTimeUtc = context.LastWriteTimeUtc = ZERO_FILETIME;
                                }
                            }

                            if (!since_close_requested)
                            {
                                // WriteEnd is called here only in ApiWriteFile5 mode. In other
                                // modes this block makes no completing call before Remove.
                                if (_virtualDriveConfiguration.ApiWriteFile5 && uploader != null)
                                {
                                    uploader.WriteEnd();
                                }
                            }

                            // After removal, a failed or cancelled upload sets WriteIsCompromised,
                            // so further CBWriteFile calls on this context return
                            // ERROR_ACCESS_DENIED. It also resets the times and sends a
                            // directory-change notice with the new or changed action.
                            if (_uploadController.Remove(fileName, out FileUploader uploader2) && uploader2 != null)
                            {
                                context.FileId = string.Empty;
                                if (uploader2.FileInfo.FailureCount > 0 || uploader2.FileInfo.Cancelled)
                                {
                                    since_close_requested = true;
                                    context.CreationTimeUtc = context.LastWriteTimeUtc = ZERO_FILETIME;
                                    context.WriteIsCompromised = true;
                                    CBFS cbfs = sender as CBFS;
                                    cbfs?.NotifyDirectoryChange(fileName,
                                        context.IsNewFile ? NOTIFY_ACTION_NEW_FILE : NOTIFY_ACTION_CHANGED_FILE,
                                        null, true);
                                }
                                else
                                {
                                    // On success the server's view is fetched. A missing file is
                                    // removed from the cache. A present one replaces the cache
                                    // entry and gets its download time set to its server write
                                    // time, so CBReadFile's freshness check treats the local copy
                                    // as current.
                                    VirtualFileSystemInfo updatedInfo =
                                        VirtualDriveService.Services.RemoteFileSystemService.FileService
                                            .GetFileInfo(fileName);
                                    if (updatedInfo == null || !updatedInfo.Exists)
                                    {
                                        VirtualDriveService.Services.CachingService.DeleteVirtualFileSystemInfo(
                                            fileName);
                                    }
                                    else
                                    {
                                        VirtualDriveService.Services.CachingService.AddVirtualFileSystemInfo(fileName,
                                            updatedInfo);
                                        VirtualDriveService.Services.CachingService
                                            .SetVirtualFileSystemInfoDownloadTime(fileName,
                                                updatedInfo.LastWriteTimeUtc);

                                        if (Log.IsDetailed())
                                        {
                                            Log.LogInformation(string.Format(
                                                    "{0}, FileName: {1}, Create: {2:o}, Write: {3:o}",
                                                    callbackName, fileName, updatedInfo.CreationTimeUtc,
                                                    updatedInfo.LastWriteTimeUtc));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // This branch handles close without new data. The cached size is taken
                        // from any live uploader. A new file whose local stream is still empty is
                        // created on the server, so a create with no writes still appears
                        // remotely.
                        if (context.hStream != null)
                        {
                            if (_uploadController.Get(fileName, out FileUploader uploader) && !isWindowsSystemFile)
                            {
                                VirtualDriveService.Services.CachingService
                                    .SetVirtualFileSystemInfoSize(fileName, uploader.UploadFileSize);
                            }

                            if (!hasDataToUpload &&
                                !isWindowsSystemFile &&
                                context.IsNewFile &&
                                context.hStream.Length == 0)
                            {
                                VirtualFileSystemInfo info =
                                    VirtualDriveService.Services.RemoteFileSystemService.FileService
                                        .CreateFile(fileName);
                                if (info != null && info.Exists)
                                {
                                    VirtualDriveService.Services.CachingService.AddVirtualFileSystemInfo(fileName,
                                        info);
                                }
                            }
                        }

                        if (_virtualDriveConfiguration.ApiWriteFile5)
                        {
                            VirtualDriveService.Services.IoService.PathService.RemoveNewFile(fileName);
                        }
                    }


                    // Locks are released only when this is the last open. An Office file stays
                    // locked while its local owner file still exists, and an error while checking
                    // counts as absent, so the file is unlocked. A PDF is unlocked without that
                    // check.
                    if (context.OpenCount == 1 && !isWindowsSystemFile)
                    {
                        bool isOfficeFile = PathService.IsOfficeFile(fileName);
                        if (isOfficeFile || isPdf)
                        {
                            FileLockService fileLockService = VirtualDriveService.Services.FileLockService;
                            if (fileLockService.IsFileLockedByMe(fileName))
                            {
                                if (isOfficeFile)
                                {
                                    string ownerPath = OwnerPathFromOfficePath(fileName);
                                    bool ownerExists = false;
                                    if (ownerPath.Length > 0)
                                    {
                                        try
                                        {
                                            ownerExists =
                                                VirtualDriveService.Services.IoService.FileService
                                                    .GetVirtualFileSystemInfo(ownerPath)?.Exists == true;
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.LogWarning(
                                                $"{callbackName}, checking for owner file: {ownerPath}, {Log.ExceptionToString(ex)}");
                                        }
                                    }

                                    if (!ownerExists)
                                    {
                                        if (Log.IsDetailed())
                                        {
                                            Log.LogInformation(
                                                $"{callbackName}, UnlockFile, FileName: {_virtualDriveConfiguration.ShareName + fileName}, Process: {(open_context != null ? open_context.ProcessName : null)}");
                                        }

                                        fileLockService.UnlockFile(fileName);
                                    }
                                }
                                else
                                {
                                    if (Log.IsDetailed())
                                    {
                                        Log.LogInformation(
                                            $"{callbackName}, UnlockFile, FileName: {_virtualDriveConfiguration.ShareName + fileName}, Process: {(open_context != null ? open_context.ProcessName : null)}");
                                    }

                                    fileLockService.UnlockFile(fileName);
                                }
                            }
                        }
                    }
                }
            }

            // msg collects a suffix for the final log line. Appending to a null string treats it
            // as empty, so the first piece simply becomes its value.
            string msg = null;
            bool isFile = false;
            if (context != null)
            {
                isFile = context.IsFile;
                if (fileClosing)
                {
                    // At OpenCount 1 on close this is the last handle. If a downloader for the
                    // path accepts the stream, it takes over closing it. Otherwise the stream is
                    // closed here. Then the pinned context is freed and the pointer zeroed. Any
                    // other count is decremented and the context stays.
                    if (context.OpenCount == 1)
                    {
                        if (context.IsFile)
                        {
                            if (_downloadController.Get(fileName)?.TakeStreamOwnership(context.hStream) == true)
                            {
                                msg += ", Downloader owns stream";
                            }
                            else
                            {
                                context.hStream?.Close();
                            }
                        }

                        msg += $", OpenCount: 0, Closed context: {context.GetHashCode()}";
                        GCHandle.FromIntPtr(fileContext).Free();
                        fileContext = IntPtr.Zero;
                    }
                    else
                    {
                        context.DecrementCounter();
                        msg += $", OpenCount: {context.OpenCount}";
                    }
                }
            }

            // Every handle context is freed on close, even when no file context was found. A log
            // suffix is added only if the file-context stage started one.
            if (open_context != null && fileClosing)
            {
                if (msg != null)
                {
                    msg += $", Closed handle: {open_context.GetHashCode()}";
                }

                GCHandle.FromIntPtr(handleContext).Free();
                handleContext = IntPtr.Zero;
            }

            // The summary line is written only when an upload was attempted and detailed logging
            // is on.
            if (show_result && Log.IsDetailed())
            {
                Log.LogInformation($"{callbackName}, {(isFile ? "FileName" : "DirectoryName")}: {_virtualDriveConfiguration.ShareName + fileName}{msg}");
            }
        }

        /// <summary>
        /// CBFS passes a FileContext here when the path is already open, and then only this handle
        /// is set up. Otherwise a new context is built, with a local stream for files. Both paths
        /// apply the same write-lock rules and count this open, and a new context is pinned only at
        /// the end.
        /// </summary>
        private void CBOpenFile(object sender, CBFSOpenFileEventArgs e)
        {
            CBFileAccess desiredAccess = (CBFileAccess) e.DesiredAccess;
            FileShare shareMode = (FileShare) e.ShareMode;
            CBFileAttributes attributes = (CBFileAttributes) e.Attributes;

            bool isWriteRight = isWriteRightRequested(desiredAccess);

            if (!attributes.HasFlag(CBFileAttributes.Directory) && (!Log.IsDetailed() && isWriteRight))
            {
                Log.LogInformation("File opened, FileName: " + _virtualDriveConfiguration.ShareName + e.FileName);
            }

            FileContext context = FileContext.FileContextFromPointer(e.FileContext);
            HandleContext handleContext = HandleContext.HandleContextFromPointer(e.HandleContext);

            try
            {
                // The is-not-null pattern picks the path already opened by another handle. The
                // stream and counters in that context are shared with every handle of the file.
                if (context is { })
                {
                    if (context.IsFile)
                    {
                        bool isWindowsSystemFile =
                            VirtualDriveService.Services.IoService.PathService.IsWindowsSystemFile(e.FileName);

                        // CBFS may not have supplied a handle context for this handle yet, so one
                        // is built and pinned just as CBCreateFile does.
                        if (handleContext == null)
                        {
                            handleContext = new HandleContext
                            {
                                ProcessId = _cbfs.GetHandleCreatorProcessId(e.HandleInfo),
                                ProcessName = Path.GetFileName(_cbfs.GetHandleCreatorProcessName(e.HandleInfo)),
                                IsWriteHandle = (desiredAccess & CBFileAccess.WriteAny) != 0
                            };

                            e.HandleContext = GCHandle.ToIntPtr(GCHandle.Alloc(handleContext));
                        }

                        // For a write handle whose metadata says another user opened the Office or
                        // PDF file directly, a notice is shown without repetition. The open is not
                        // refused here. Later write, rename or delete calls refuse it instead.
                        if (handleContext.IsWriteHandle &&
                            VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(e.FileName,
                                out VirtualFileSystemInfo info))
                        {
                            string pdf_lock = info?.OfficeFileOpenedDirectly == true
                                ? ", OfficeFileOpenedDirectly"
                                : info?.PdfFileOpenedDirectly == true
                                    ? ", PdfFileOpenedDirectly"
                                    : string.Empty;

                            Log.LogInformation(
                                $"CbOpenFile, FileName: {_virtualDriveConfiguration.ShareName + e.FileName}, DesiredAccess: {desiredAccess}, ShareMode: {shareMode}{pdf_lock}, Ctx: {context.GetHashCode()}, Process: {handleContext.ProcessName}");

                            if (info.OfficeFileOpenedDirectly ||
                                info.PdfFileOpenedDirectly)
                            {
                                VirtualDriveService.Features.VirtualDriveEventDispatcher
                                    .InvokeWithoutMessageRepetition(this,
                                        VirtualDriveEventArgs.Create(
                                            "File " + _virtualDriveConfiguration.ShareName + e.FileName +
                                            " is locked by another user",
                                            VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                            }
                        }

                        // These are the same lock rules as CBCreateFile, except that here they
                        // also apply to freshly created paths. A refusal ends in
                        // ERROR_SHARING_VIOLATION through the FileIsLockedException catch.
                        if (!isWindowsSystemFile &&
                            !handleContext.IsExplorer() &&
                            (desiredAccess & CBFileAccess.WriteAny) != 0)
                        {
                            bool isOfficeFile = PathService.IsOfficeFile(e.FileName);
                            bool isPdfFile = PathService.IsPdfFile(e.FileName);
                            if (isPdfFile || isOfficeFile)
                            {
                                FileLockService fileLockService = VirtualDriveService.Services.FileLockService;
                                if (!fileLockService.IsFileLockedByMe(e.FileName))
                                {
                                    if (!fileLockService.CanLockFile(e.FileName))
                                    {
                                        throw FileIsLockedException.Create(e.FileName);
                                    }

                                    if (Log.IsDetailed())
                                    {
                                        VirtualDriveService.Services.LogService.TraceInformation(
                                            $"CBOpenFile, LockFile: {_virtualDriveConfiguration.ShareName + e.FileName}, Access: {desiredAccess}, Handle: {e.HandleInfo}, Process: {handleContext.ProcessName}");
                                    }

                                    bool ok = fileLockService.LockFile(e.FileName, FileShare.None, true, false);
                                    if (!ok)
                                        throw FileIsLockedException.Create(e.FileName);
                                }
                            }
                        }

                        if (!handleContext.IsExplorer())
                        {
                            VirtualDriveService.Services.FileProcessService.Open(e.FileName,
                                _cbfs.GetHandleCreatorProcessId(e.HandleInfo));
                        }
                    }

                    // Once DeleteOnClose is set on a shared context it is never cleared by a later
                    // open.
                    if (attributes.HasFlag(CBFileAttributes.DeleteOnClose))
                    {
                        context.DeleteOnClose = true;
                    }

                    context.IncrementCounter();
                }
                else
                {
                    // The 0x10 bit of the attributes decides the directory case. A directory gets
                    // a context with no stream and no handle context.
                    bool isDirectory = (e.Attributes & 0x00000010) == 0x00000010;

                    context = new FileContext { IsFile = !isDirectory };
                    if (!isDirectory)
                    {
                        handleContext = new HandleContext
                        {
                            ProcessId = _cbfs.GetHandleCreatorProcessId(e.HandleInfo),
                            ProcessName = Path.GetFileName(_cbfs.GetHandleCreatorProcessName(e.HandleInfo)),
                            IsWriteHandle = (desiredAccess & CBFileAccess.WriteAny) != 0
                        };

                        e.HandleContext = GCHandle.ToIntPtr(GCHandle.Alloc(handleContext));

                        bool isWindowsSystemFile =
                            VirtualDriveService.Services.IoService.PathService.IsWindowsSystemFile(e.FileName);

                        if (VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(e.FileName,
                                out VirtualFileSystemInfo info))
                        {
                            // Two exact access and share combinations are treated as attribute
                            // probes. Either ReadAttributes, ReadSecurity and Synchronize with
                            // read-write sharing, or ReadAttributes and Synchronize with read,
                            // write and delete sharing, counts. For those, blocked or oversized
                            // files produce information notices instead of failing.
                            if (desiredAccess ==
                                (CBFileAccess.ReadAttributes | CBFileAccess.ReadSecurity |
                                 CBFileAccess.Synchronize) &&
                                shareMode == FileShare.ReadWrite ||
                                desiredAccess ==
                                (CBFileAccess.ReadAttributes | CBFileAccess.Synchronize) &&
                                shareMode ==
                                (FileShare.Read | FileShare.Write | FileShare.Delete))
                            {
                                ShowInfoIfExtensionIsBlockedOrFileSizeExceeded(e.FileName,
                                    info.Extension, info.ExceedsFileSize);
                            }

                            if (attributes.HasFlag(CBFileAttributes.DeleteOnClose))
                            {
                                context.DeleteOnClose = true;
                            }
                        }

                        // info may be absent when the path is not cached. The null-conditional
                        // checks let the log and the warning run without metadata.
                        if (handleContext.IsWriteHandle)
                        {
                            string pdf_lock = info?.OfficeFileOpenedDirectly == true
                                ? ", OfficeFileOpenedDirectly"
                                : info?.PdfFileOpenedDirectly == true
                                    ? ", PdfFileOpenedDirectly"
                                    : string.Empty;

                            if (Log.IsDetailed())
                            {
                                Log.LogInformation(
                                    $"CbOpenFile, FileName: {_virtualDriveConfiguration.ShareName + e.FileName}, DesiredAccess: {desiredAccess}, ShareMode: {shareMode}, Ctx: {context.GetHashCode()}, Process: {handleContext.ProcessName}{pdf_lock}");
                            }

                            if (info?.OfficeFileOpenedDirectly == true ||
                                info?.PdfFileOpenedDirectly == true)
                            {
                                VirtualDriveService.Features.VirtualDriveEventDispatcher
                                    .InvokeWithoutMessageRepetition(this,
                                        VirtualDriveEventArgs.Create(
                                            "File " + _virtualDriveConfiguration.ShareName + e.FileName +
                                            " is locked by another user",
                                            VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                            }
                        }

                        if (!isWindowsSystemFile &&
                            !handleContext.IsExplorer() &&
                            (desiredAccess & CBFileAccess.WriteAny) != 0)
                        {
                            if (PathService.IsPdfFile(e.FileName) || PathService.IsOfficeFile(e.FileName))
                            {
                                FileLockService fileLockService = VirtualDriveService.Services.FileLockService;
                                if (!fileLockService.IsFileLockedByMe(e.FileName))
                                {
                                    if (!fileLockService.CanLockFile(e.FileName))
                                    {
                                        throw FileIsLockedException.Create(e.FileName);
                                    }

                                    if (Log.IsDetailed())
                                    {
                                        VirtualDriveService.Services.LogService.TraceInformation(
                                            $"CBOpenFile, LockFile: {_virtualDriveConfiguration.ShareName}{e.FileName}, Access: {desiredAccess}, Handle: {e.HandleInfo}, Process: {handleContext.ProcessName}");
                                    }

                                    bool ok = fileLockService.LockFile(e.FileName, FileShare.None, true, false);
                                    if (!ok)
                                        throw FileIsLockedException.Create(e.FileName);
                                }
                            }
                        }

                        if (!handleContext.IsExplorer())
                        {
                            VirtualDriveService.Services.FileProcessService.Open(e.FileName,
                                _cbfs.GetHandleCreatorProcessId(e.HandleInfo));
                        }

                        // The cache file is opened for read and write first. If access is denied
                        // and the handle asked for no write rights, a read-only stream is used
                        // instead. If write rights were requested, the exception is rethrown and
                        // maps to ERROR_ACCESS_DENIED.
                        try
                        {
                            context.hStream =
                                VirtualDriveService.Services.IoService.FileService.OpenOrCreateFile(e.FileName,
                                    FileAccess.ReadWrite);
                            context.LocalFileName = VirtualDriveService.Services.IoService.FileService
                                .GetFileInfo(e.FileName).FullName;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            VirtualDriveService.Services.LogService.TraceInformation(
                                "CbOpenFile, FileName: " + _virtualDriveConfiguration.ShareName + e.FileName +
                                ", Error: UnauthorizedAccessException");
                            if (!isWriteRightRequested(desiredAccess))
                            {
                                context.hStream =
                                    VirtualDriveService.Services.IoService.FileService.OpenOrCreateFile(e.FileName,
                                        FileAccess.Read);
                                context.LocalFileName = VirtualDriveService.Services.IoService.FileService
                                    .GetFileInfo(e.FileName).FullName;
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }

                    // The count is raised before pinning, so the first open of a new context
                    // counts as 1, as in CBCreateFile.
                    context.IncrementCounter();

                    e.FileContext = GCHandle.ToIntPtr(GCHandle.Alloc(context));
                }
            }
            catch (FileIsLockedException exc)
            {
                // For Office files the user sees that another user holds the file, and the local
                // owner file is deleted if present. Other files get the locked-for-editing notice.
                // Both paths return ERROR_SHARING_VIOLATION.
                if (PathService.IsOfficeFile(e.FileName))
                {
                    VirtualDriveService.Features.VirtualDriveEventDispatcher.InvokeWithoutMessageRepetition(this,
                        VirtualDriveEventArgs.Create(
                            "File " + _virtualDriveConfiguration.ShareName + e.FileName +
                            " is locked by another user",
                            VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));

                    string ownerPath = OwnerPathFromOfficePath(e.FileName);
                    if (ownerPath.Length > 0 &&
                        VirtualDriveService.Services.IoService.FileService.GetVirtualFileSystemInfo(ownerPath)
                            ?.Exists == true)
                    {
                        VirtualDriveService.Services.IoService.FileService.DeleteFile(ownerPath);
                    }
                }
                else
                {
                    VirtualDriveService.Features.VirtualDriveEventDispatcher.Invoke(this,
                        VirtualDriveEventArgs.Create(
                            "Can not open " + _virtualDriveConfiguration.ShareName + e.FileName +
                            " because this file is locked for editing on the virtual drive",
                            VirtualDriveEventType.Information, VirtualDriveEventMessageWindowKind.TaskBar));
                }

                e.ResultCode = ExceptionToErrorCode(Callback.CBOpenFile, e.FileName, exc);
            }
            catch (AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveBlockedFileTypesFeature.FileExtensionIsBlockedException exc)
            {
                // Explorer opens of blocked files happen without a notice unless the name ends in
                // ".exe", a case-sensitive test. The error code is still ERROR_INTERNAL_ERROR,
                // because the access-denied mapping for this exception applies only to
                // CBCreateFile.
                if (!handleContext.IsExplorer() || e.FileName.EndsWith(".exe"))
                {
                    VirtualDriveService.Features.VirtualDriveEventDispatcher.InvokeWithoutMessageRepetition(this,
                        VirtualDriveEventArgs.Create(
                            "Can not open " + _virtualDriveConfiguration.ShareName + e.FileName +
                            " because file extension is blocked on the virtual drive",
                            VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                }

                e.ResultCode = ExceptionToErrorCode(Callback.CBOpenFile, e.FileName, exc);
            }
            catch (Exception exc)
            {
                e.ResultCode = ExceptionToErrorCode(Callback.CBOpenFile, e.FileName, exc);
            }
        }


        /// <summary>
        /// This frees the GCHandle behind the enumeration context when the enumeration ends. The
        /// zero and IsAllocated checks let a missing or already freed pointer pass without error.
        /// An exception here is mapped to a result code rather than thrown back to CBFS.
        /// </summary>
        private void CBCloseDirectoryEnumeration(object sender, CBFSCloseDirectoryEnumerationEventArgs e)
        {
            try
            {
                if (e.EnumerationContext != IntPtr.Zero)
                {
                    if (GCHandle.FromIntPtr(e.EnumerationContext).IsAllocated)
                    {
                        DirectoryEnumerationContext enumerationContext =
                            DirectoryEnumerationContext.DirectoryEnumerationContextFromPointer(e.EnumerationContext);
                        if (Log.IsDetailed())
                        {
                            Log.LogInformation(
                                $"CbCloseDirectoryEnumeration, FileName: {_virtualDriveConfiguration.DriveLetter}{e.DirectoryName}, count: {enumerationContext?.GetIndex()}");
                        }

                        GCHandle.FromIntPtr(e.EnumerationContext).Free();
                    }
                }
            }
            catch (Exception ex)
            {
                e.ResultCode = ExceptionToErrorCode(Callback.CBCloseDirectoryEnumeration, e.DirectoryName, ex);
            }
        }

        /// <summary>
        /// Allocation requests return with nothing done and no result code set. File length changes
        /// only through CBSetFileSize.
        /// </summary>
        private void CBSetAllocationSize(object sender, CBFSSetAllocationSizeEventArgs e)
        {
        }

        /// <summary>
        /// This resizes the local cache stream and passes the size on, either to the active
        /// uploader or straight to the server, unless the file came from a clipboard paste. Windows
        /// system files stay local. The handle is recorded as a writer, so HandleClose later treats
        /// it as the last-write-handle candidate.
        /// </summary>
        private void CBSetFileSize(object sender, CBFSSetFileSizeEventArgs e)
        {
            try
            {
                FileContext context = FileContext.FileContextFromPointer(e.FileContext);

                Stream fileStream = context.hStream;
                if (fileStream is null || fileStream.CanWrite == false)
                {
                    // With no writable stream, the result is whatever Marshal.GetLastWin32Error
                    // reports for this thread.
                    e.ResultCode = Marshal.GetLastWin32Error();
                    return;
                }

                if (e.Size == fileStream.Length && Log.IsDetailed())
                {
                    Log.LogInformation(
                        $"CBSetFileSize, FileName: {_virtualDriveConfiguration.ShareName + e.FileName}, Size unchanged: {e.Size}");
                }

                if (!VirtualDriveService.Services.IoService.PathService.IsWindowsSystemFile(e.FileName))
                {
                    if (Log.IsDetailed())
                    {
                        HandleContext handleContext =
                            HandleContext.HandleContextFromPointer(e.HandleContext);
                        Log.LogInformation(
                            $"CBSetFileSize, FileName: {_virtualDriveConfiguration.ShareName + e.FileName}, Size: {e.Size}, process: {(handleContext != null ? handleContext.ProcessName : null)}");
                    }

                    // While an upload is in progress the new size belongs to the uploader. Without
                    // one, the server is resized directly, unless the clipboard check finds a
                    // matching source, which is done here with size and date checks off.
                    if (_uploadController.Get(e.FileName, out FileUploader uploader))
                    {
                        uploader.SetUploadFileSize(e.Size);
                    }
                    else
                    {
                        string sourcePath = null;
                        if (!IsOnClipboard(e.FileName, ref sourcePath, context.LastWriteTimeUtc, false, false))
                        {
                            VirtualDriveService.Services.RemoteFileSystemService.FileService.SetFileSize(e.FileName,
                                e.Size);
                        }
                    }

                    // When the modify quota is exceeded, the action notifies the user, logs off
                    // and throws. The general catch turns that into ERROR_ACCESS_DENIED, and the
                    // local truncate below does not happen.
                    VirtualDriveService.Features.ModifyFileQuotaExceeded.Process(context, () =>
                    {
                        VirtualDriveService.Features.VirtualDriveEventDispatcher.Invoke(this,
                            VirtualDriveEventArgs.Create("Exceeded maximum allowed of modify operations.",
                                VirtualDriveEventType.Information, VirtualDriveEventMessageWindowKind.TaskBar));
                        _virtualDriveEvents.InvokeLogOff();
                        throw new UnauthorizedAccessException("Exceeded maximum allowed of modify operations.");
                    });
                }

                try
                {
                    // The position is moved to the new size before SetLength, so a shrink leaves
                    // no position past the end. An exception is only logged, and the cached size
                    // is still set to the requested value.
                    lock (fileStream)
                    {
                        fileStream.Position = e.Size;
                        fileStream.SetLength(e.Size);
                        fileStream.Flush();
                    }
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, $"CBSetFileSize: FileName: {e.FileName}, newSize: {e.Size}");
                }

                VirtualDriveService.Services.CachingService.SetVirtualFileSystemInfoSize(e.FileName, e.Size);

                ValueTuple<long, long> key =
                    new ValueTuple<long, long>(_cbfs.GetHandleCreatorProcessId(e.HandleInfo), e.HandleInfo);
                if (!context.WriteHandles.Contains(key))
                {
                    context.WriteHandles.Add(key);
                }
            }
            catch (RaltezaHttpClientException e2)
            {
                HttpServerContent content = VirtualDriveService.Services.UtilityService
                    .TryDeserializeObjectOrAssignDefault(e2.Message,
                        HttpServerContent.Create("Server Error: Can not set file size " +
                                                 _virtualDriveConfiguration.ShareName + e.FileName));
                VirtualDriveService.Features.VirtualDriveEventDispatcher.Invoke(this,
                    VirtualDriveEventArgs.Create(content.GetUserReadableMessage(),
                        VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                e.ResultCode = ExceptionToErrorCode(Callback.CBSetFileSize, e.FileName, e2);
            }
            catch (Exception ex)
            {
                e.ResultCode = ExceptionToErrorCode(Callback.CBSetFileSize, e.FileName, ex);
            }
        }

        /// <summary>
        /// A time greater than ZERO_FILETIME means the caller wants it set. Attributes and times go
        /// to the cache and the local file, and also to the server when the file is neither new,
        /// pending upload nor pasted. A change time is logged but not applied.
        /// </summary>
        private void CBSetFileAttributes(object sender, CBFSSetFileAttributesEventArgs e)
        {
            bool settingCreateTime = e.CreationTime > ZERO_FILETIME;
            bool settingLastWriteTime = e.LastWriteTime > ZERO_FILETIME;
            bool settingChangeTime = e.ChangeTime > ZERO_FILETIME;

            bool isWindowsSystemFile = VirtualDriveService.Services.IoService.PathService.IsWindowsSystemFile(e.FileName);

            try
            {
                // The cache is tried first and then the local cache file. When neither knows the
                // file, only a warning is logged and the call succeeds.
                VirtualFileSystemInfo fileSystemInfo =
                    VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(e.FileName) ??
                    VirtualDriveService.Services.IoService.FileService.GetVirtualFileSystemInfo(e.FileName);
                if (fileSystemInfo is null || fileSystemInfo.Exists == false)
                {
                    Log.LogWarning($"CbSetFileAttributes, FileName: {e.FileName}, cached copy not found");
                }
                else if (fileSystemInfo.IsFile)
                {
                    int w32attributes = e.Attributes;
                    // The app-specific RaltezaAttributes bits are cleared, so only plain Win32
                    // attributes are compared and sent to the server.
                    foreach (object value in Enum.GetValues(typeof(SoldaTo.Client.Windows.Desktop.ElleVio.OS.Registry
                                 .RaltezaAttributes)))
                    {
                        w32attributes &= ~(int) value;
                    }

                    // For example, when e.Attributes holds only RaltezaAttributes bits,
                    // attributesToSet is 0. Unless a time is also being set, nothing further is
                    // done.
                    CBFileAttributes attributesToSet = (CBFileAttributes) w32attributes;

                    if (attributesToSet != 0 || settingCreateTime || settingLastWriteTime)
                    {
                        FileContext context = FileContext.FileContextFromPointer(e.FileContext);
                        System.Globalization.CultureInfo provider =
                            System.Globalization.CultureInfo.InvariantCulture;
                        VirtualDriveService.Services.LogService.TraceInformation(
                            $"{(Log.IsDetailed() ? "CbSetFileAttributes" : "Set attributes")}, FileName: {e.FileName}, NewFile: {context.IsNewFile}{(attributesToSet == 0 ? string.Empty : ", Attributes: [" + attributesToSet.ToString() + "]")}{(!settingCreateTime ? string.Empty : ", Create: " + e.CreationTime.ToString("o", provider))}{(!settingLastWriteTime ? string.Empty : ", Write: " + e.LastWriteTime.ToString("o", provider))}{(!settingChangeTime ? string.Empty : ", Change: " + e.ChangeTime.ToString("o", provider))}");

                        // The server gets the cleaned w32attributes only when every guard passes
                        // and the new value differs from the cached attributes. Those guards are:
                        // not a system file, no pending ApiWriteFile5 data, not delete-on-close,
                        // not a new file, no active uploader, and not a pasted copy. The cache and
                        // the local file always get the raw e.Attributes, app bits included.
                        if (attributesToSet != 0)
                        {
                            FileAttributes virtualAttributes = (FileAttributes) e.Attributes;
                            VirtualFileSystemInfo info =
                                VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(e.FileName);

                            if (!isWindowsSystemFile)
                            {
                                if (!_virtualDriveConfiguration.ApiWriteFile5 || !context.HasDataToUpload)
                                {
                                    if (!context.DeleteOnClose &&
                                        !VirtualDriveService.Services.IoService.PathService.IsNewFile(e.FileName) &&
                                        !_uploadController.Get(e.FileName, out _))
                                    {
                                        if (info == null || info.Attributes != virtualAttributes)
                                        {
                                            string sourcePath = null;
                                            if (!IsOnClipboard(e.FileName, ref sourcePath, context.LastWriteTimeUtc, false, false))
                                            {
                                                VirtualDriveService.Services.RemoteFileSystemService.FileService
                                                    .SetFileAttributes(e.FileName, w32attributes);
                                            }
                                        }
                                    }
                                }
                            }

                            if (info != null)
                            {
                                info.Attributes = virtualAttributes;
                            }

                            VirtualDriveService.Services.IoService.FileService.SetFileAttributes(e.FileName,
                                e.Attributes);

                            if (_virtualDriveConfiguration.ApiWriteFile5)
                            {
                                context.Attributes = virtualAttributes;
                            }
                        }

                        // Times always update the cache. They are kept on the context only in
                        // ApiWriteFile5 mode with data pending and outside system files, so
                        // HandleClose can use them once the upload completes.
                        if (settingCreateTime || settingLastWriteTime)
                        {
                            if (settingCreateTime)
                            {
                                VirtualDriveService.Services.CachingService.SetVirtualFileSystemInfoCreationTime(
                                    e.FileName, e.CreationTime);
                                if (context.HasDataToUpload && _virtualDriveConfiguration.ApiWriteFile5 &&
                                    !isWindowsSystemFile)
                                    context.CreationTimeUtc = e.CreationTime;
                            }

                            if (settingLastWriteTime)
                            {
                                VirtualDriveService.Services.CachingService
                                    .SetVirtualFileSystemInfoWriteTime(e.FileName, e.LastWriteTime);
                                if (context.HasDataToUpload && _virtualDriveConfiguration.ApiWriteFile5 &&
                                    !isWindowsSystemFile)
                                    context.LastWriteTimeUtc = e.LastWriteTime;
                            }
                        }

                        // Any attribute or time change marks the handle as a writer. At close it
                        // is then one of the keys that decides whether this is the last write
                        // handle.
                        HandleContext handleContext = HandleContext.HandleContextFromPointer(e.HandleContext);
                        if (handleContext != null)
                        {
                            ValueTuple<long, long> key =
                                new ValueTuple<long, long>(handleContext.ProcessId, e.HandleInfo);
                            if (!context.WriteHandles.Contains(key) &&
                                (e.Attributes != 0 || settingCreateTime || settingLastWriteTime))
                            {
                                context.WriteHandles.Add(key);
                            }
                        }
                    }
                }
            }
            catch (RaltezaHttpClientException e2)
            {
                HttpServerContent content = VirtualDriveService.Services.UtilityService
                    .TryDeserializeObjectOrAssignDefault(e2.Message,
                        HttpServerContent.Create("Server Error: Can not set file attributes " +
                                                 _virtualDriveConfiguration.ShareName + e.FileName));
                VirtualDriveService.Features.VirtualDriveEventDispatcher.Invoke(this,
                    VirtualDriveEventArgs.Create(content.GetUserReadableMessage(),
                        VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                e.ResultCode = ExceptionToErrorCode(Callback.CBSetFileAttributes, e.FileName, e2);
            }
            catch (Exception ex)
            {
                e.ResultCode = ExceptionToErrorCode(Callback.CBSetFileAttributes, e.FileName, ex);
            }
        }

        /// <summary>
        /// The answer starts as yes. System files return yes at once. Other files are deletable
        /// only when cached metadata exists and IsLocked is false, so an uncached path becomes no.
        /// A directory is then decided by the server listing alone: children give no with
        /// ERROR_DIR_NOT_EMPTY, and an empty listing gives yes, replacing the earlier values.
        /// </summary>
        private void CBCanFileBeDeleted(object sender, CBFSCanFileBeDeletedEventArgs e)
        {
            e.CanBeDeleted = true;

            try
            {
                if (VirtualDriveService.Services.IoService.PathService.IsWindowsSystemFile(e.FileName))
                    return;

                VirtualFileSystemInfo info = VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(e.FileName);
                e.CanBeDeleted = info?.IsLocked == false;

                // When the delete quota is exceeded, the action forbids this deletion, notifies
                // the user and raises log-off without throwing, so the callback continues with the
                // directory check.
                VirtualDriveService.Features.DeleteFileQuotaExceeded.Process(
                    FileContext.FileContextFromPointer(e.FileContext), () =>
                    {
                        e.CanBeDeleted = false;
                        VirtualDriveService.Features.VirtualDriveEventDispatcher.Invoke(this,
                            VirtualDriveEventArgs.Create("Exceeded maximum allowed of delete operations.",
                                VirtualDriveEventType.Information, VirtualDriveEventMessageWindowKind.TaskBar));
                        _virtualDriveEvents.InvokeLogOff();
                    });

                if (info != null && !info.IsFile)
                {
                    int? subSharesCount = VirtualDriveService.Services.RemoteFileSystemService.DirectoryService
                        .GetFileSystemInfos(e.FileName)?.Count;
                    if (subSharesCount > 0)
                    {
                        e.CanBeDeleted = false;
                        e.ResultCode = ERROR_DIR_NOT_EMPTY;
                    }
                    else
                    {
                        e.CanBeDeleted = true;
                    }
                }
            }
            catch (VirtualFileSystemInfoNotFoundException)
            {
                // A path missing from the cache is only logged, and the answer set before the
                // exception stays in place.
                VirtualDriveService.Services.LogService.TraceInformation("CBCanFileBeDeleted, FileName: " +
                                                       _virtualDriveConfiguration.ShareName + e.FileName +
                                                       " not found in cache");
            }
        }

        /// <summary>
        /// A directory is removed on the server, then locally, then from the cache. A file is
        /// checked for a direct open by another user, removed on the server when present there,
        /// then locally and from the cache. Deleting an Office owner file releases the lock on its
        /// document. In every success case the path joins the missing-file set.
        /// </summary>
        private void CBDeleteFile(object sender, CBFSDeleteFileEventArgs e)
        {
            string driveRelativePath = _virtualDriveConfiguration.ShareName + e.FileName;
            try
            {
                VirtualFileSystemInfo info =
                    VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(e.FileName);
                if (info != null && !info.IsFile)
                {
                    if (Log.IsDetailed())
                    {
                        VirtualDriveService.Services.LogService.TraceInformation("CbDeleteFile, FileName: " +
                                                               driveRelativePath);
                    }
                    else
                    {
                        Log.LogInformation("Deleted " + driveRelativePath);
                    }

                    VirtualDriveService.Services.RemoteFileSystemService.DirectoryService.DeleteDirectory(e.FileName);
                    VirtualDriveService.Services.IoService.DirectoryService.DeleteDirectory(e.FileName);
                    VirtualDriveService.Services.CachingService.DeleteVirtualDirectorySystemInfo(e.FileName);
                }
                else
                {
                    bool logged = false;

                    FileLockService fileLockService = VirtualDriveService.Services.FileLockService;
                    // The user's own PDF lock is released before the delete, so the lock is not
                    // left on a path that no longer exists.
                    if (PathService.IsPdfFile(e.FileName) && fileLockService.IsFileLockedByMe(e.FileName))
                    {
                        fileLockService.UnlockFile(e.FileName);
                        if (Log.IsDetailed())
                        {
                            VirtualDriveService.Services.LogService.TraceInformation("CBDeleteFile, UnlockFile: " +
                                                                   driveRelativePath);
                            logged = true;
                        }
                    }

                    bool isWindowsSystemFile = VirtualDriveService.Services.IoService.PathService.IsWindowsSystemFile(e.FileName);

                    VirtualFileSystemInfo onlineInfo =
                        VirtualDriveService.Services.RemoteFileSystemService.FileService.GetFileInfo(e.FileName);
                    // A file opened directly by another user is refused with
                    // FileIsLockedException. For this callback that maps to ERROR_INTERNAL_ERROR,
                    // because the sharing-violation mapping does not include delete.
                    if (onlineInfo?.Exists == true)
                    {
                        if (onlineInfo.OfficeFileOpenedDirectly || onlineInfo.PdfFileOpenedDirectly)
                        {
                            Log.LogWarning("CBDeleteFile, FileName: " + _virtualDriveConfiguration.ShareName +
                                           e.FileName + ", FileOpenedDirectly");
                            throw FileIsLockedException.Create(e.FileName);
                        }
                        else
                        {
                            VirtualDriveService.Services.RemoteFileSystemService.FileService.DeleteFile(e.FileName);
                            VirtualDriveService.Features.ExceedsAllowedFileOperations.OperationExecuted(e.FileName, Callback.CBDeleteFile);
                        }
                    }

                    // Local and cache removal happen even when the server no longer had the file,
                    // so both stores drop the path either way.
                    VirtualDriveService.Services.IoService.FileService.DeleteFile(e.FileName);
                    VirtualDriveService.Services.CachingService.DeleteVirtualFileSystemInfo(e.FileName);

                    // A Windows system file may be an Office owner file. OfficePathFromOwnerPath
                    // looks for its single matching document, and that document's lock is
                    // released.
                    if (isWindowsSystemFile)
                    {
                        string officePath = OfficePathFromOwnerPath(e.FileName);
                        if (!string.IsNullOrEmpty(officePath))
                        {
                            if (Log.IsDetailed())
                            {
                                VirtualDriveService.Services.LogService.TraceInformation("CBDeleteFile, Filename: " +
                                                                       driveRelativePath + ", UnlockFile: " +
                                                                       _virtualDriveConfiguration.ShareName +
                                                                       officePath);
                                logged = true;
                            }

                            fileLockService.UnlockFile(officePath);
                        }
                    }

                    if (Log.IsDetailed())
                    {
                        if (!logged)
                        {
                            VirtualDriveService.Services.LogService.TraceInformation("CbDeleteFile, FileName: " +
                                                                   driveRelativePath);
                        }
                    }
                    else
                    {
                        Log.LogInformation("Deleted " + driveRelativePath);
                    }
                }

                VirtualDriveService.Services.IoService.PathService.AddFileNotFound(e.FileName);
            }
            catch (RaltezaHttpClientException e1)
            {
                HttpServerContent content = VirtualDriveService.Services.UtilityService
                    .TryDeserializeObjectOrAssignDefault(e1.Message,
                        HttpServerContent.Create("Server Error: Can not delete " + driveRelativePath));
                VirtualDriveService.Features.VirtualDriveEventDispatcher.Invoke(this,
                    VirtualDriveEventArgs.Create(content.GetUserReadableMessage(),
                        VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                // Server errors during a delete are reported to the user and, for this callback
                // only, map to ERROR_ACCESS_DENIED.
                e.ResultCode = ExceptionToErrorCode(Callback.CBDeleteFile, e.FileName, e1);
            }
            catch (Exception ex)
            {
                e.ResultCode = ExceptionToErrorCode(Callback.CBDeleteFile, e.FileName, ex);
            }
        }

        /// <summary>
        /// A writable cache stream is closed first, so the local file can be moved, and reopened at
        /// the new path afterwards. The path then takes one of four routes: a folder move, a normal
        /// rename on the server, a rename into a system-file name kept local, or a rename back from
        /// a system-file name that uploads the local content.
        /// </summary>
        private void CBRenameOrMoveFile(object sender, CBFSRenameOrMoveFileEventArgs e)
        {
            bool hStream_is_open = false;
            FileContext context = FileContext.FileContextFromPointer(e.FileContext);
            if (context != null && context.hStream != null && context.hStream.CanWrite)
            {
                hStream_is_open = true;
            }

            if (Log.IsDetailed())
            {
                VirtualDriveService.Services.LogService.TraceInformation(
                    $"CbRenameOrMoveFile, FileName: {_virtualDriveConfiguration.ShareName + e.FileName}, NewFileName: {e.NewFileName}, OpenCount: {context.OpenCount}{(hStream_is_open ? ", stream: open" : string.Empty)}");
            }
            else
            {
                Log.LogInformation("Renamed " + _virtualDriveConfiguration.ShareName + e.FileName + " to " +
                                   e.NewFileName);
            }

            try
            {
                if (hStream_is_open)
                {
                    context.hStream.Close();
                }

                // A destination that is open directly by another user is refused before anything
                // moves.
                if (VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(e.NewFileName,
                        out VirtualFileSystemInfo entryStat))
                {
                    if (entryStat.PdfFileOpenedDirectly ||
                        entryStat.OfficeFileOpenedDirectly)
                    {
                        Log.LogWarning("CBRenameOrMoveFile, NewFileName: " + _virtualDriveConfiguration.ShareName +
                                       e.NewFileName + ", FileOpenedDirectly");
                        throw FileIsLockedException.Create(e.NewFileName);
                    }
                }

                VirtualFileSystemInfo info =
                    VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(e.FileName);
                // A folder moves on the server, locally and in the cache. The missing-file set is
                // updated so the old path reads as gone and the new one as present.
                if (info?.IsFolder == true)
                {
                    VirtualDriveService.Services.RemoteFileSystemService.DirectoryService.MoveDirectory(e.FileName,
                        e.NewFileName);
                    VirtualDriveService.Services.IoService.DirectoryService.MoveDirectory(e.FileName, e.NewFileName);
                    VirtualDriveService.Services.CachingService.MoveVirtualDirectoryInfo(e.FileName, e.NewFileName);
                    VirtualDriveService.Services.IoService.PathService.AddFileNotFound(e.FileName);
                    VirtualDriveService.Services.IoService.PathService.RemoveFileNotFound(e.NewFileName);
                }
                else
                {
                    if (info?.IsFile == true)
                    {
                        if (info.PdfFileOpenedDirectly || info.OfficeFileOpenedDirectly)
                        {
                            Log.LogWarning("CBRenameOrMoveFile, FileName: " + _virtualDriveConfiguration.ShareName +
                                           e.FileName + ", FileOpenedDirectly");
                            throw FileIsLockedException.Create(e.FileName);
                        }
                    }

                    bool isWindowsSystemFile = VirtualDriveService.Services.IoService.PathService.IsWindowsSystemFile(e.FileName);
                    bool isNewWindowsSystemFile =
                        VirtualDriveService.Services.IoService.PathService.IsWindowsSystemFile(e.NewFileName);

                    FileLockService fileLockService = VirtualDriveService.Services.FileLockService;
                    // A rename between two ordinary names releases the user's lock on the old name
                    // and then moves the file on the server, locally and in the cache. The
                    // locally-moved mark and the missing-file entry are cleared for the new name.
                    if (!isWindowsSystemFile && !isNewWindowsSystemFile)
                    {
                        if (fileLockService.IsFileLockedByMe(e.FileName))
                        {
                            if (Log.IsDetailed())
                            {
                                Log.LogInformation("CBRenameOrMoveFile, UnlockFile: " +
                                                   _virtualDriveConfiguration.ShareName + e.FileName);
                            }

                            fileLockService.UnlockFile(e.FileName);
                        }

                        VirtualDriveService.Services.RemoteFileSystemService.FileService.MoveFile(e.FileName,
                            e.NewFileName);
                        VirtualDriveService.Services.IoService.FileService.MoveFile(e.FileName, e.NewFileName);
                        VirtualDriveService.Services.IoService.PathService.AddFileNotFound(e.FileName);
                        VirtualDriveService.Services.CachingService.MoveVirtualFileSystemInfo(e.FileName,
                            e.NewFileName);
                        VirtualDriveService.Services.IoService.PathService.RemoveLocallyMovedFile(e.NewFileName);
                        VirtualDriveService.Services.IoService.PathService.RemoveFileNotFound(e.NewFileName);
                    }
                    else if (isNewWindowsSystemFile)
                    {
                        if (PathService.IsOfficeFile(e.FileName))
                        {
                            string processName = _cbfs.GetOriginatorProcessName();
                            if (!processName.EndsWith(@"explorer.exe", StringComparison.OrdinalIgnoreCase) &&
                                !fileLockService.IsFileLockedByMe(e.FileName))
                            {
                                if (Log.IsDetailed())
                                {
                                    VirtualDriveService.Services.LogService.TraceInformation(
                                        "CBRenameOrMoveFile, LockFile: " +
                                        _virtualDriveConfiguration.ShareName + e.FileName + ", Process: " +
                                        processName);
                                }

                                bool ok = fileLockService.LockFile(e.FileName, FileShare.None, true, false);
                                if (!ok)
                                {
                                    throw FileIsLockedException.Create(e.FileName);
                                }
                            }
                        }

                        _downloadController.Remove(e.FileName);

                        VirtualDriveService.Services.IoService.FileService.MoveFile(e.FileName, e.NewFileName);
                        VirtualDriveService.Services.CachingService.MoveVirtualFileSystemInfo(e.FileName,
                            e.NewFileName);
                        VirtualDriveService.Services.IoService.PathService.AddFileNotFound(e.FileName);
                        VirtualDriveService.Services.IoService.PathService.RemoveFileNotFound(e.NewFileName);
                        if (!isWindowsSystemFile)
                        {
                            VirtualDriveService.Services.IoService.PathService.AddLocallyMovedFile(e.FileName);
                        }
                    }
                    else
                    {
                        long size = info?.Length ?? -1;
                        VirtualDriveService.Services.IoService.FileService.MoveFile(e.FileName, e.NewFileName);
                        VirtualDriveService.Services.CachingService.MoveVirtualFileSystemInfo(e.FileName, e.NewFileName);
                        FileInfo source = VirtualDriveService.Services.IoService.FileService.GetFileInfo(e.NewFileName);
                        FileUploader uploader = _uploadController.GetOrAdd(e.NewFileName,
                            source.FullName, _virtualDriveConfiguration.DriveLetter,
                            string.Empty, new Version(_virtualDriveConfiguration.ServerConfig.ServerVersion),
                            _virtualDriveConfiguration.ApiWriteFile5, true, size,
                            GetProviderType(e.NewFileName), _virtualDriveConfiguration.IsPathStorageApi(e.FileName),
                            CanCreateUploadSession(e.FileName),
                            context.IsNewFile);
                        if (size >= 0)
                        {
                            uploader.SetUploadFileSize(size);
                        }

                        uploader.Write(0, source.Length);
                        uploader.WriteEnd();

                        _uploadController.Remove(e.NewFileName, out FileUploader uploader2);

                        VirtualDriveService.Services.IoService.PathService.RemoveLocallyMovedFile(e.NewFileName);
                        VirtualDriveService.Services.IoService.PathService.AddFileNotFound(e.FileName);
                        VirtualDriveService.Services.IoService.PathService.RemoveFileNotFound(e.NewFileName);

                        info = VirtualDriveService.Services.RemoteFileSystemService.FileService.GetFileInfo(
                            e.NewFileName);
                        if (info != null)
                        {
                            info.LastDownloadTimeUtc = info.LastWriteTimeUtc;
                            info.LastRefreshTimeUtc = DateTime.UtcNow;
                            VirtualDriveService.Services.CachingService.AddVirtualFileSystemInfo(e.NewFileName, info);
                            VirtualDriveService.Services.LogService.TraceInformation(
                                $"CBRenameOrMoveFile, FileName: {e.NewFileName}, LastDownloadTimeUtc: {info.LastDownloadTimeUtc}");
                        }
                        else
                        {
                            VirtualDriveService.Services.LogService.TraceInformation(
                                "CBRenameOrMoveFile, FileName: " + e.NewFileName +
                                ", couldn't set LastDownloadTimeUtc");
                        }
                    }

                    // The shell is told that the new path's parent directory changed, using the
                    // drive letter and new path. For example, X: with \Docs\b.txt gives X:\Docs.
                    ShellFunctions.NotifyDirectoryChanged(
                        Path.GetDirectoryName(_virtualDriveConfiguration.DriveLetter + e.NewFileName));
                }

                // The stream is reopened at the new name, falling back to read-only when write
                // access is denied. The context then keeps a usable stream for later reads and
                // writes.
                if (hStream_is_open)
                {
                    try
                    {
                        context.hStream = VirtualDriveService.Services.IoService.FileService.OpenOrCreateFile(
                            e.NewFileName, FileAccess.ReadWrite);
                        context.LocalFileName = VirtualDriveService.Services.IoService.FileService.GetFileInfo(e.NewFileName)
                            .FullName;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        VirtualDriveService.Services.LogService.TraceInformation(
                            "CBRenameOrMoveFile, FileName: " + _virtualDriveConfiguration.ShareName +
                            e.NewFileName +
                            ", Error: UnauthorizedAccessException");
                        context.hStream =
                            VirtualDriveService.Services.IoService.FileService.OpenOrCreateFile(e.NewFileName,
                                FileAccess.Read);
                        context.LocalFileName = VirtualDriveService.Services.IoService.FileService.GetFileInfo(e.NewFileName)
                            .FullName;
                    }
                }
            }
            catch (FileIsLockedException exc)
            {
                // When the rename is refused, the stream is reopened at the old name so the handle
                // stays usable. The result is ERROR_SHARING_VIOLATION, and for Office files the
                // local owner file is deleted.
                if (hStream_is_open)
                {
                    try
                    {
                        context.hStream = VirtualDriveService.Services.IoService.FileService.OpenOrCreateFile(
                            e.FileName, FileAccess.ReadWrite);
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex, $"CBRenameOrMoveFile, FileName: {e.FileName}");
                    }
                }

                VirtualDriveService.Features.VirtualDriveEventDispatcher.Invoke(this,
                    VirtualDriveEventArgs.Create(
                        "Can not rename " + _virtualDriveConfiguration.ShareName + e.FileName +
                        " because this file is locked for editing on the virtual drive",
                        VirtualDriveEventType.Information, VirtualDriveEventMessageWindowKind.TaskBar));
                e.ResultCode = ExceptionToErrorCode(Callback.CBRenameOrMoveFile, e.NewFileName, exc);

                if (PathService.IsOfficeFile(e.FileName))
                {
                    string ownerPath = OwnerPathFromOfficePath(e.FileName);
                    if (ownerPath.Length > 0 &&
                        VirtualDriveService.Services.IoService.FileService.GetVirtualFileSystemInfo(ownerPath)
                            ?.Exists == true)
                    {
                        VirtualDriveService.Services.IoService.FileService.DeleteFile(ownerPath);
                    }
                }
            }
            catch (RaltezaHttpClientException e1)
            {
                HttpServerContent content = VirtualDriveService.Services.UtilityService
                    .TryDeserializeObjectOrAssignDefault(e1.Message,
                        HttpServerContent.Create("Server Error: Can not rename " +
                                                 _virtualDriveConfiguration.ShareName + e.FileName + " to " +
                                                 e.NewFileName));
                VirtualDriveService.Features.VirtualDriveEventDispatcher.Invoke(this,
                    VirtualDriveEventArgs.Create(content.GetUserReadableMessage(),
                        VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                e.ResultCode = ExceptionToErrorCode(Callback.CBRenameOrMoveFile, e.FileName, e1);
            }
            catch (Exception ex)
            {
                e.ResultCode = ExceptionToErrorCode(Callback.CBRenameOrMoveFile, e.FileName, ex);
            }
        }

        /// <summary>
        /// This fills the CBFS buffer from the local cache stream. The content is first downloaded
        /// unless the file is local-only or already current. Small reads from large files that are
        /// not being downloaded are fetched from the server directly. Data is copied in chunks,
        /// taken from an active downloader when there is one and from the locked stream otherwise.
        /// </summary>
        private void CBReadFile(object sender, CBFSReadFileEventArgs e)
        {
            HandleContext handleContext = HandleContext.HandleContextFromPointer(e.HandleContext);
            if (e.Position == 0 && handleContext is { })
            {
                VirtualDriveService.Services.LogService.TraceInformation(
                    $"CbReadFile, FileName: {e.FileName}, Position: {e.Position}, BytesToRead: {e.BytesToRead}, process: {handleContext.ProcessName}");
            }

            try
            {
                FileContext context = FileContext.FileContextFromPointer(e.FileContext);
                Stream fileStream = context.hStream;
                if (fileStream is null || fileStream.CanRead == false)
                {
                    e.ResultCode = Marshal.GetLastWin32Error();
                    return;
                }

                FileDownloader fileDownloader = null;

                bool isWindowsSystemFile = VirtualDriveService.Services.IoService.PathService.IsWindowsSystemFile(e.FileName);
                bool isVirtualFile = VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(e.FileName, out VirtualFileSystemInfo info);

                // A system-file name whose cached metadata has a real path is treated like an
                // ordinary remote file.
                if (isWindowsSystemFile && isVirtualFile && info?.FullPathReal?.Length > 0)
                {
                    isWindowsSystemFile = false;
                }

                // A file counts as local-only when it is a system file, new, has unsent data, is
                // being uploaded, or already has a downloader. None of these needs a fresh fetch.
                bool isPureLocalFile = isWindowsSystemFile || context.IsNewFile || context.HasDataToUpload ||
                                       _uploadController.Get(e.FileName, out _) ||
                                       _downloadController.Get(e.FileName) is not null;

                // Stale metadata is refreshed from the server first, and HTTP errors are only
                // logged. The local copy counts as current when its length equals the cached
                // length and the recorded download time equals the server write time. For example,
                // 2048 bytes locally against 2048 cached, with matching times, skips the download.
                if (!isPureLocalFile && isVirtualFile)
                {
                    DateTime download_time = info?.LastDownloadTimeUtc ?? DateTime.MinValue;

                    if (info.RefreshNeeded(VirtualDriveService.Services.CachingService.FILE_REFRESH_INTERVAL))
                    {
                        VirtualFileSystemInfo serverInfo = null;
                        try
                        {
                            serverInfo = VirtualDriveService.Services.RemoteFileSystemService.FileService
                                .GetFileInfo(e.FileName);
                            if (serverInfo is not null)
                            {
                                info.Update(serverInfo);
                            }
                        }
                        catch (RaltezaHttpClientException exc)
                        {
                            Log.LogException(exc, string.Empty);
                        }
                    }

                    if (fileStream.Length == info.Length && download_time == info.LastWriteTimeUtc)
                    {
                        isPureLocalFile = true;
                        if (Log.IsDetailed() && e.Position == 0)
                        {
                            Log.LogInformation(
                                $"CbReadFile, FileName: {_virtualDriveConfiguration.ShareName + e.FileName}, Position: {e.Position}, download not needed");
                        }
                    }
                }

                DateTime start_time = DateTime.UtcNow;

                if (!isPureLocalFile)
                {
                    string providerType = GetProviderType(e.FileName);

                    // A read below 4096 bytes from a file more than twenty times larger, with no
                    // download running, is served by one ranged server read. For example, 512
                    // bytes from a 1 MiB file qualifies, since 1,048,576 is more than 10,240. A
                    // failure is logged and the full download path is used instead.
                    if (e.BytesToRead < 4096)
                    {
                        if ((info?.Length ?? 0) > e.BytesToRead * 20 &&
                            _downloadController.Get(e.FileName) == null)
                        {
                            try
                            {
                                byte[] buffer = VirtualDriveService.Services.RemoteFileSystemService.FileService.Read(
                                    e.FileName,
                                    e.Position, e.BytesToRead, TimeSpan.FromSeconds(FileDownloader.OperationTimeout));
                                Marshal.Copy(buffer, 0, new IntPtr(((IntPtr) e.Buffer).ToInt64()), buffer.Length);
                                int length = buffer.Length;
                                e.BytesRead = length;
                                if (Log.IsDetailed() && !isPureLocalFile)
                                {
                                    Log.LogInformation(
                                        $"CbReadFile, completed, Position: {e.Position}, BytesRead: {length}, Took: {(DateTime.UtcNow - start_time).TotalSeconds:F2}");
                                }

                                // When the ranged read returned the whole file, the download time
                                // is set to match the server write time.
                                if (length == info.Length)
                                {
                                    info.LastDownloadTimeUtc = info.LastWriteTimeUtc;
                                }

                                return;
                            }
                            catch (Exception exc)
                            {
                                Log.LogException(exc, e.FileName);
                            }
                        }
                    }

                    // The downloader writes into this context's stream. When Download returns
                    // true, the local variable is cleared. The copy loop below asks the controller
                    // for a downloader again on every chunk.
                    if (fileDownloader == null)
                    {
                        fileDownloader = _downloadController.GetOrAdd(e.FileName, context.hStream, providerType);
                    }
                    if (fileDownloader.Download())
                    {
                        fileDownloader = null;

                        if (Log.IsDetailed())
                        {
                            Log.LogInformation(
                                $"CbReadFile, download completed, FileName: {e.FileName}, Position: {e.Position}, BytesRead: {e.BytesToRead}, ProviderType: {providerType}, tid: {Thread.CurrentThread.ManagedThreadId}");
                        }
                    }
                }

                // Requests are capped at int.MaxValue bytes. A 3 GiB request therefore reads
                // 2,147,483,647 bytes at most in this call.
                int bytesToRead;
                if (e.BytesToRead > int.MaxValue)
                {
                    bytesToRead = int.MaxValue;
                }
                else
                {
                    bytesToRead = (int) e.BytesToRead;
                }

                // For example, a 4 MiB read with a 1 MiB chunk size runs four iterations, each
                // copying to the buffer offset already filled.
                int chunkSize = Math.Min(UploadBufferSize, bytesToRead);
                byte[] data = null;
                int totalBytesRead = 0;

                while (bytesToRead > 0)
                {
                    int readBytes = 0;

                    fileDownloader = _downloadController.Get(e.FileName);
                    int length = Math.Min(bytesToRead, chunkSize);

                    // A downloader that returns no data ends the read with ERROR_HANDLE_EOF and is
                    // removed, so the next read starts again.
                    if (fileDownloader != null)
                    {
                        data = fileDownloader.Read(e.Position + totalBytesRead, length, out readBytes);
                        if (data is null)
                        {
                            e.ResultCode = ERROR_HANDLE_EOF;
                            _downloadController.Remove(e.FileName);
                            return;
                        }
                    }

                    if (data is null)
                    {
                        data = new byte[length];
                        // The seek and the read share one lock, so another thread cannot move the
                        // position between them.
                        lock (fileStream)
                        {
                            fileStream.Seek(e.Position + totalBytesRead, SeekOrigin.Begin);
                            readBytes = fileStream.Read(data, 0, length);
                        }
                    }

                    // No more data found, exit to avoid an endless loop; the bytes read may be fewer than requested
                    if (readBytes <= 0)
                    {
                        // For a local-only file with metadata, running out of data clears the
                        // download time and drops any downloader. The next read then checks again
                        // whether a download is needed.
                        if (info != null && isPureLocalFile)
                        {
                            info.LastDownloadTimeUtc = default;
                            _downloadController.Remove(e.FileName);
                        }

                        break;
                    }

                    Marshal.Copy(data, 0, new IntPtr(((IntPtr) e.Buffer).ToInt64() + totalBytesRead), readBytes);

                    bytesToRead -= readBytes;
                    totalBytesRead += readBytes;
                    data = null;
                }

                // A short read reports only the bytes actually copied, which may be fewer than
                // requested.
                e.BytesRead = totalBytesRead;
            }
            catch (RaltezaHttpClientException e1)
            {
                HttpServerContent content = VirtualDriveService.Services.UtilityService
                    .TryDeserializeObjectOrAssignDefault(e1.Message,
                        HttpServerContent.Create("Server Error: Can not download file " +
                                                 _virtualDriveConfiguration.ShareName + e.FileName));
                VirtualDriveService.Features.VirtualDriveEventDispatcher.InvokeWithoutMessageRepetition(this,
                    VirtualDriveEventArgs.Create(content.GetUserReadableMessage(),
                        VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                e.ResultCode = ExceptionToErrorCode(Callback.CBReadFile, e.FileName, e1);
            }
            catch (Exception ex)
            {
                e.ResultCode = ExceptionToErrorCode(Callback.CBReadFile, e.FileName, ex);
            }
        }

        /// <summary>
        /// This writes the caller's data into the local cache stream chunk by chunk, feeds each
        /// chunk to the file's uploader unless it is a system file, and updates the cached size and
        /// write time. The handle is recorded as a writer, so HandleClose knows when the last
        /// writer closes.
        /// </summary>
        private void CBWriteFile(object sender, CBFSWriteFileEventArgs e)
        {
            e.BytesWritten = 0;
            FileContext context = FileContext.FileContextFromPointer(e.FileContext);
            HandleContext handleContext = HandleContext.HandleContextFromPointer(e.HandleContext);

            try
            {
                Stream fileStream = context.hStream;
                // A context whose upload has already failed is marked WriteIsCompromised, and all
                // further writes through it are refused until it is freed.
                if (fileStream is null || fileStream.CanWrite == false || context.WriteIsCompromised)
                {
                    e.ResultCode = ERROR_ACCESS_DENIED;
                    return;
                }

                // A file opened directly by another user is refused. For this callback the
                // FileIsLockedException maps to ERROR_INTERNAL_ERROR.
                if (VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(e.FileName,
                        out VirtualFileSystemInfo entryStat))
                {
                    if (entryStat.PdfFileOpenedDirectly || entryStat.OfficeFileOpenedDirectly)
                    {
                        throw FileIsLockedException.Create(e.FileName);
                    }
                }

                // A write at offset 0 removes any running download of the path, so the stream is
                // no longer filled from the server while it is overwritten.
                if (e.Position == 0)
                {
                    bool cancelledDownload = _downloadController.Remove(e.FileName);
                    if (Log.IsDetailed())
                    {
                        Log.LogInformation(
                            $"CbWriteFile, FileName: {_virtualDriveConfiguration.ShareName + e.FileName}, Position: {e.Position}, BytesToWrite: {e.BytesToWrite}{(cancelledDownload ? ", cancelled download":"")}, Handle: {e.HandleInfo}, tid: {Thread.CurrentThread.ManagedThreadId}");
                    }
                    else
                    {
                        Log.LogInformation(
                            $"WriteFile, FileName: {_virtualDriveConfiguration.ShareName + e.FileName}, Position: {e.Position}, BytesToWrite: {e.BytesToWrite}");
                    }
                }

                int bytesToWrite;
                if (e.BytesToWrite > int.MaxValue)
                {
                    bytesToWrite = int.MaxValue;
                }
                else
                {
                    bytesToWrite = (int) e.BytesToWrite;
                }

                // Update local file with the new copied/moved/edited data
                byte[] buffer = null;
                // In ApiWriteFile5 mode the whole request is copied as one chunk. Otherwise chunks
                // are at most DownloadBufferSize, so a 3 MiB write with a 1 MiB buffer takes three
                // iterations.
                if (_virtualDriveConfiguration.ApiWriteFile5)
                {
                    buffer = new byte[bytesToWrite];
                }
                else
                {
                    buffer = new byte[Math.Min(DownloadBufferSize, bytesToWrite)];
                }

                bool isWindowsSystemFile = VirtualDriveService.Services.IoService.PathService.IsWindowsSystemFile(e.FileName);

                int totalBytesWritten = 0;
                while (bytesToWrite > 0)
                {
                    int length = Math.Min(bytesToWrite, buffer.Length);

                    // Each chunk is copied from the native buffer at the running offset, then
                    // seeked, written and flushed under the stream lock. BytesWritten is raised
                    // after every chunk, so a failure in a later chunk still reports the earlier
                    // progress.
                    Marshal.Copy(new IntPtr(((IntPtr) e.Buffer).ToInt64() + totalBytesWritten), buffer, 0, length);

                    lock (fileStream)
                    {
                        fileStream.Seek(e.Position + totalBytesWritten, SeekOrigin.Begin);
                        fileStream.Write(buffer, 0, length);
                        fileStream.Flush();
                    }

                    context.HasDataToUpload = true;

                    e.BytesWritten = totalBytesWritten + length;

                    if (!isWindowsSystemFile)
                    {
                        // One uploader per path is created on the first write and reused
                        // afterwards. A cancelled upload throws OperationCanceledException, which
                        // maps to ERROR_OPERATION_ABORTED. The uploader's file id is copied to the
                        // context on first use, and HandleClose clears it again after removing the
                        // uploader.
                        FileUploader uploader = _uploadController.GetOrAdd(e.FileName,
                            context.LocalFileName, _virtualDriveConfiguration.DriveLetter,
                            context.FileId, new Version(_virtualDriveConfiguration.ServerConfig.ServerVersion),
                            _virtualDriveConfiguration.ApiWriteFile5,
                            false, -1, GetProviderType(e.FileName), _virtualDriveConfiguration.IsPathStorageApi(e.FileName),
                            CanCreateUploadSession(e.FileName), context.IsNewFile);

                        if (uploader.FileInfo.Cancelled)
                        {
                            throw new OperationCanceledException("Operation cancelled by user");
                        }

                        uploader.Write(e.Position + totalBytesWritten, length);

                        if (string.IsNullOrEmpty(context.FileId))
                        {
                            context.FileId = uploader.FileInfo.FileId;
                        }
                    }

                    bytesToWrite -= length;
                    totalBytesWritten += length;
                }

                // The cached size only grows. For example, a 50-byte write at position 100 over a
                // cached length of 120 sets it to 150, while a write inside the file leaves it
                // alone. The write time becomes now.
                if (!(entryStat is null))
                {
                    if (e.Position + e.BytesToWrite > entryStat.Length)
                    {
                        VirtualDriveService.Services.CachingService.SetVirtualFileSystemInfoSize(e.FileName,
                            e.Position + e.BytesToWrite);
                    }

                    VirtualDriveService.Services.CachingService.SetVirtualFileSystemInfoWriteTime(e.FileName,
                        DateTime.UtcNow);
                }

                // When no handle context exists, the process id comes from CBFS, so the key still
                // matches the one HandleClose builds only if a handle context is present then.
                ValueTuple<long, long> key = new ValueTuple<long, long>(
                    handleContext != null ? handleContext.ProcessId : _cbfs.GetHandleCreatorProcessId(e.HandleInfo),
                    e.HandleInfo);

                if (!context.WriteHandles.Contains(key))
                {
                    context.WriteHandles.Add(key);
                }
            }
            catch (RaltezaHttpClientException e1)
            {
                HttpServerContent content = VirtualDriveService.Services.UtilityService
                    .TryDeserializeObjectOrAssignDefault(e1.Message,
                        HttpServerContent.Create("Server Error: Can not upload file " +
                                                 _virtualDriveConfiguration.ShareName + e.FileName));
                VirtualDriveService.Features.VirtualDriveEventDispatcher.InvokeWithoutMessageRepetition(this,
                    VirtualDriveEventArgs.Create(content.GetUserReadableMessage(),
                        VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                e.ResultCode = ExceptionToErrorCode(Callback.CBWriteFile, e.FileName, e1);
                // Only server errors mark the write as compromised. Other exceptions just return a
                // code, and later writes are still accepted.
                context.WriteIsCompromised = true;
            }
            catch (Exception ex)
            {
                e.ResultCode = ExceptionToErrorCode(Callback.CBWriteFile, e.FileName, ex);
            }
        }

        /// <summary>
        /// This logs the failure and then maps it to a Win32 code, checking in order. First come
        /// well-known .NET exception types, then native codes from a Win32Exception or from one
        /// wrapped inside an IOException. Callback-specific rules follow, and ERROR_INTERNAL_ERROR
        /// is last. For example, FileIsLockedException gives ERROR_SHARING_VIOLATION in CBOpenFile
        /// but ERROR_INTERNAL_ERROR in CBWriteFile.
        /// </summary>
        private int ExceptionToErrorCode(Callback callback, string path, Exception ex)
        {
            VirtualDriveService.Services.LogService.TraceInformation(
                $"Error, Callback: {callback}, Path: {path}, Message: {Log.ExceptionToString(ex)}");
            if (ex is RaltezaHttpClientException)
            {
                VirtualDriveService.Services.LogService.TraceInformation(((RaltezaHttpClientException) ex).ToString());
            }

            if (ex is FileNotFoundException)
                return ERROR_FILE_NOT_FOUND;

            if (ex is DirectoryNotFoundException)
                return ERROR_PATH_NOT_FOUND;

            if (ex is DriveNotFoundException)
                return ERROR_INVALID_DRIVE;

            if (ex is OperationCanceledException)
                return ERROR_OPERATION_ABORTED;

            if (ex is UnauthorizedAccessException)
                return ERROR_ACCESS_DENIED;

            if (ex is Win32Exception)
                return ((Win32Exception) ex).NativeErrorCode;

            if (ex is IOException && ex.InnerException is Win32Exception)
                return ((Win32Exception) ex.InnerException).NativeErrorCode;

            if (callback == Callback.CBDeleteFile && ex is RaltezaHttpClientException)
                return ERROR_ACCESS_DENIED;

            if (callback == Callback.CBCreateFile && ex is AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.BlockedFileTypesFeature.FileExtensionIsBlockedException)
                return ERROR_ACCESS_DENIED;

            if (callback == Callback.CBCreateFile && ex is FileExtensionIsNotAllowed)
                return ERROR_ACCESS_DENIED;

            if (callback == Callback.CBCreateFile && ex is AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveBlockedFileTypesFeature.FileExtensionIsBlockedException)
                return ERROR_ACCESS_DENIED;

            if (callback is Callback.CBCreateFile or Callback.CBOpenFile or Callback.CBCloseFile or Callback.CBRenameOrMoveFile)
            {
                if (ex is FileIsLockedException)
                    return ERROR_SHARING_VIOLATION;
            }

            return ERROR_INTERNAL_ERROR;
        }

        /// <summary>
        /// This runs through FileProcessService.ProcessExited. It removes and finishes any upload
        /// of the path with WriteEnd and MarkAsDone, releases the user's lock, and drops the
        /// downloader.
        /// </summary>
        private void FileProcessExited(string filePath)
        {
            if (_uploadController.Remove(filePath, out FileUploader uploader))
            {
                uploader.WriteEnd();
                uploader.MarkAsDone();
                VirtualDriveService.Services.LogService.TraceInformation("FileProcessExited, completing upload: " +
                                                       filePath);
            }

            FileLockService fileLockService = VirtualDriveService.Services.FileLockService;
            if (fileLockService.IsFileLockedByMe(filePath))
            {
                VirtualDriveService.Services.LogService.TraceInformation("FileProcessExited, UnlockFile: " + filePath);
                fileLockService.UnlockFile(filePath);
            }

            _downloadController.Remove(filePath);
        }

        /// <summary>
        /// This is true only for an Office file opened with exactly the access mask 0x12019F and
        /// share mode 1.
        /// </summary>
        private bool CanUpdateLocksForOfficeNotification(string fileName, int desiredAccess, int shareMode)
        {
            return PathService.IsOfficeFile(fileName) && desiredAccess == 0x12019F && shareMode == 1;
        }

        /// <summary>
        /// Only the data, append, extended-attribute and attribute write bits count. An access mask
        /// carrying only other rights, such as delete, gives false.
        /// </summary>
        private bool isWriteRightRequested(CBFileAccess access)
        {
            CBFileAccess write = CBFileAccess.WriteData |
                                 CBFileAccess.AppendData |
                                 CBFileAccess.WriteEA |
                                 CBFileAccess.WriteAttributes;

            return ((access & write) != 0);
        }

        /// <summary>
        /// This stops all downloads, the quota monitor and the services' timer. CBFS callbacks
        /// themselves stay attached.
        /// </summary>
        public void StopServices()
        {
            _downloadController.RemoveAll();
            VirtualDriveService.Features.ExceedsAllowedFileOperations.Stop();
            VirtualDriveService.Services.StopTimer();
        }

        /// <summary>
        /// This derives the "~$" owner file name for an Office document. For .doc* names longer
        /// than six characters, seven-character names drop one leading character and longer ones
        /// drop two. For example, Document1.docx becomes ~$cument1.docx, Letter1.docx becomes
        /// ~$etter1.docx, and report.xlsx becomes ~$report.xlsx. Non-Office paths give an empty
        /// string.
        /// </summary>
        private string OwnerPathFromOfficePath(string path)
        {
            if (PathService.IsOfficeFile(path))
            {
                string name = Path.GetFileNameWithoutExtension(path);
                string extension = Path.GetExtension(path);

                string owner;
                if (extension.ToLowerInvariant().StartsWith(".doc") && name.Length > 6)
                {
                    if (name.Length == 7)
                    {
                        owner = "~$" + name.Substring(1);
                    }
                    else
                    {
                        owner = "~$" + name.Substring(2);
                    }
                }
                else
                {
                    owner = "~$" + name;
                }

                return Path.Combine(Path.GetDirectoryName(path), owner + extension);
            }

            return string.Empty;
        }

        /// <summary>
        /// This reverses the owner-name rule by searching the cached siblings in the same
        /// directory, comparing in lower case. For example, ~$cument1.docx gives the remainder
        /// cument1, and document1.docx matches after its first two characters are dropped. Exactly
        /// one match must be found; none or several give an empty string.
        /// </summary>
        private string OfficePathFromOwnerPath(string ownerPath)
        {
            if (PathService.IsOfficeFile(ownerPath))
            {
                string ownerName = Path.GetFileNameWithoutExtension(ownerPath).ToLowerInvariant();
                string ownerExtension = Path.GetExtension(ownerPath).ToLowerInvariant();

                if (ownerName.StartsWith("~$"))
                {
                    bool word = ownerExtension.StartsWith(".doc");
                    string dir = Path.GetDirectoryName(ownerPath);

                    // Remove ~$ from owner file name
                    string remainder = ownerName.Substring(2);

                    List<VirtualFileSystemInfo> children = VirtualDriveService.Services.CachingService.Get(dir).FindAll(
                        sibling =>
                        {
                            string child = Path.GetFileNameWithoutExtension(sibling.Name).ToLowerInvariant();
                            string ext = Path.GetExtension(sibling.Name).ToLowerInvariant();
                            if (ext != ownerExtension || child == ownerName)
                            {
                                return false;
                            }

                            if (ext == ownerExtension && (child.Length <= 6 || !word))
                            {
                                return child == remainder;
                            }

                            return child.Substring(child.Length == 7 ? 1 : 2) == remainder;
                        });

                    if (children.Count == 1)
                    {
                        return Path.Combine(dir, children[0].Name);
                    }
                }
            }

            return string.Empty;
        }

        #region IfsCallbackController

        /// <summary>
        /// The directory and file refresh intervals go to both the configuration and the caching
        /// service, so lookups use them at once.
        /// </summary>
        public void SetCacheDirectoryRefreshInterval(int cacheRefreshInterval)
        {
            _virtualDriveConfiguration.RefreshDirectoryCache = cacheRefreshInterval;
            VirtualDriveService.Services.CachingService.DIRECTORY_REFRESH_INTERVAL = cacheRefreshInterval;
        }

        public void SetCacheFileRefreshInterval(double cacheRefreshInterval)
        {
            _virtualDriveConfiguration.RefreshFileCache = cacheRefreshInterval;
            VirtualDriveService.Services.CachingService.FILE_REFRESH_INTERVAL = cacheRefreshInterval;
        }

        /// <summary>
        /// Only the configuration changes here. The static FileDownloader thread count is set once,
        /// in the constructor.
        /// </summary>
        public void SetDownloadThreadCount(int downloadThreadCount)
        {
            _virtualDriveConfiguration.FileTransferNumberOfThreads = downloadThreadCount;
        }

        /// <summary>
        /// Sizes are given in MiB and stored in bytes, so 4 becomes 4,194,304. The instance buffer
        /// fields are readonly and keep their constructor values.
        /// </summary>
        public void SetDownloadChunkSize(int downloadChunkSize)
        {
            _virtualDriveConfiguration.DownloadBufferSize = downloadChunkSize * (1 << 20);
        }

        public void SetUploadChunkSize(int uploadChunkSize)
        {
            _virtualDriveConfiguration.UploadBufferSize = uploadChunkSize * (1 << 20);
        }

        #endregion

        /// <summary>
        /// Without SharePoint or OneDrive support every path is "SMB". Otherwise the provider type
        /// comes from the path's cached entry, or from its parent directory when the entry has
        /// none. A missing, non-existent or untyped entry gives an empty string.
        /// </summary>
        private string GetProviderType(string path)
        {
            if (!_virtualDriveConfiguration.ServerConfig.SupportsOneDriveSharePointShares)
            {
                return "SMB";
            }

            VirtualFileSystemInfo vfsInfo = VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(path);
            if (string.IsNullOrEmpty(vfsInfo?.ProviderType))
            {
                string dir = Path.GetDirectoryName(path);
                vfsInfo = VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(dir);
            }

            if (vfsInfo is null || vfsInfo.Exists == false || string.IsNullOrEmpty(vfsInfo?.ProviderType))
            {
                return string.Empty;
            }

            return vfsInfo.ProviderType;
        }

        /// <summary>
        /// This is false when the server does not support direct uploads. Otherwise the path's
        /// cached entry decides, with the parent directory used only when the path has no entry at
        /// all.
        /// </summary>
        private bool CanCreateUploadSession(string path)
        {
            if (!_virtualDriveConfiguration.ServerConfig.SupportsDirectUploads)
                return false;

            VirtualFileSystemInfo vfsInfo = VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(path);
            if (vfsInfo == null)
            {
                string dir = Path.GetDirectoryName(path);
                vfsInfo = VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(dir);
            }

            return vfsInfo != null && vfsInfo.Exists == true && vfsInfo.CanCreateUploadSession;
        }

        /// <summary>
        /// This requires the same extension and either the same name or a name that starts with the
        /// clipboard name followed by one of several localized " - Copy" suffixes. For example,
        /// with "report" on the clipboard, "report - Copy (2)" matches and "report2" does not.
        /// </summary>
        private bool SameNameOrCopy(string targetName, string targetExt, string clipName, string clipExt)
        {
            return (targetExt == clipExt && (targetName == clipName ||
                                             targetName.StartsWith(clipName + " - Copy") ||
                                             targetName.StartsWith(clipName + " - Copie") ||
                                             targetName.StartsWith(clipName + " - Kopie") ||
                                             targetName.StartsWith(clipName + " - Kopiuj") ||
                                             targetName.StartsWith(clipName + " - Copia")));
        }

        /// <summary>
        /// This joins path pieces with exactly one backslash between them. For example, "\a\" and
        /// "\b" give "\a\b". The string overload below returns subPath when path is null, and null
        /// when both are null.
        /// </summary>
        private string Combine(string path, string[] subPath)
        {
            return path?.TrimEnd(RaltezaConstants.BackSlash) + RaltezaConstants.BackSlash[0] +
                   string.Join("\\", subPath)?.TrimStart(RaltezaConstants.BackSlash);
        }

        private string Combine(string path, string subPath)
        {
            if (path != null)
            {
                return path.TrimEnd(RaltezaConstants.BackSlash) + RaltezaConstants.BackSlash[0] +
                       subPath.TrimStart(RaltezaConstants.BackSlash);
            }

            if (subPath != null)
            {
                return subPath;
            }

            return null;
        }

        /// <summary>
        /// This looks for a clipboard file drop entry that is the source of a copy to targetPath,
        /// so callers can skip sending data the server already has. The clipboard is read on a new
        /// STA thread, which System.Windows.Clipboard requires, and the caller blocks until it
        /// finishes. The result is true when a source path was found.
        /// </summary>
        private bool IsOnClipboard(string targetPath, ref string clipboardSourcePath, DateTime ctxLastWriteTimeUtc,
            bool checkSize, bool checkDate)
        {
            clipboardSourcePath = string.Empty;
            string sourcePath = null;

            Thread thread = new Thread(() =>
            {
                try
                {
                    if (System.Windows.Clipboard.ContainsFileDropList())
                    {
                        char[] sep = new char[] {'\\'};
                        // The target is made drive-relative with a leading backslash. For example,
                        // X:\Docs\a.txt becomes \Docs\a.txt, the form the metadata cache uses.
                        string target_root = Path.GetPathRoot(targetPath);
                        string target = @"\" + targetPath.Substring(target_root.Length).TrimStart(sep);
                        System.Collections.Specialized.StringCollection paths =
                            System.Windows.Clipboard.GetFileDropList();
                        if (paths != null && VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(target,
                                out VirtualFileSystemInfo targetInfo))
                        {
                            bool hasInputLastWriteTime = ctxLastWriteTimeUtc != default;

                            string targetName = Path.GetFileNameWithoutExtension(targetPath);
                            string targetExt = Path.GetExtension(targetPath);

                            foreach (string clipboardPath in paths)
                            {
                                string clip_root = Path.GetPathRoot(clipboardPath);
                                // Only clipboard entries that lie on a CBFS volume are compared.
                                // Others are skipped.
                                if (_cbfs.IsCBFSVolume(clip_root))
                                {
                                    string clip = @"\" + clipboardPath.Substring(clip_root.Length).TrimStart(sep);
                                    string srcDrive = null, dstDrive = null;
                                    string clipDrive = clip_root.TrimEnd(RaltezaConstants.BackSlash);

                                    // With a single drive letter configuration both share names
                                    // are empty, so isVirtualPath stays false. With mwdShares,
                                    // each drive letter maps to its share name, or to an empty
                                    // string when that drive has stacked shares.
                                    if (_virtualDriveConfiguration.ServerConfig.SingleDriveLetterConfiguration?.Shares
                                            ?.Length > 0)
                                    {
                                        srcDrive = dstDrive = string.Empty;
                                    }
                                    else if (_virtualDriveConfiguration.ServerConfig.mwdShares?.Length > 0)
                                    {
                                        foreach (MwdShare ms in _virtualDriveConfiguration.ServerConfig.mwdShares)
                                        {
                                            if (srcDrive == null &&
                                                ms.DriveLetter.Equals(clipDrive, StringComparison.OrdinalIgnoreCase))
                                            {
                                                srcDrive = (ms.StackedShares?.Length ?? 0) == 0 ? ms.GetShareName() : string.Empty;
                                            }

                                            if (dstDrive == null &&
                                                ms.DriveLetter.Equals(_virtualDriveConfiguration.DriveLetter,
                                                    StringComparison.OrdinalIgnoreCase))
                                            {
                                                dstDrive = (ms.StackedShares?.Length ?? 0) == 0 ? ms.GetShareName() : string.Empty;
                                            }
                                        }
                                    }

                                    if (srcDrive == null || dstDrive == null)
                                    {
                                        Log.LogInformation($"IsOnClipboard, no share information");
                                    }

                                    // This is true only when the source and target drives resolve
                                    // to the same non-empty share name, meaning a copy within one
                                    // share that can be checked through the cache.
                                    bool isVirtualPath = !string.IsNullOrEmpty(srcDrive) &&
                                                         string.Equals(srcDrive, dstDrive, StringComparison.OrdinalIgnoreCase);
                                    if (isVirtualPath)
                                    {
                                        // Copy & paste of directories and/or contents
                                        VirtualFileSystemInfo sourceInfo = isVirtualPath
                                            ? VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(clip)
                                            : VirtualDriveService.Services.RemoteFileSystemService.FileService.GetFileInfo(
                                                Combine(RaltezaConstants.BackSlashString, Combine(srcDrive, clip)));
                                        if (sourceInfo?.Exists != true)
                                            continue;

                                        // For a copied folder, each suffix of the target is tried
                                        // under the clipboard folder. For example, \A\B\c.txt
                                        // tries \A\B\c.txt, then \B\c.txt, then \c.txt, and the
                                        // first cached match passing the size and date checks
                                        // becomes the source.
                                        if (sourceInfo.IsFolder)
                                        {
                                            for (int iSep = target.IndexOf(@"\");
                                                iSep >= 0;
                                                iSep = iSep + 1 >= target.Length ? -1 : target.IndexOf(@"\", iSep + 1))
                                            {
                                                string dstChild = target.Substring(iSep);

                                                if (VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(
                                                        clip + dstChild, out VirtualFileSystemInfo targetMatch))
                                                {
                                                    if (checkSize == false || targetInfo.Length == targetMatch.Length)
                                                    {
                                                        if (checkDate == false ||
                                                            targetInfo.LastWriteTimeUtc ==
                                                            targetMatch.LastWriteTimeUtc ||
                                                            hasInputLastWriteTime &&
                                                            targetMatch.LastWriteTimeUtc == ctxLastWriteTimeUtc)
                                                        {
                                                            sourcePath = Combine(RaltezaConstants.BackSlashString,
                                                                Combine(srcDrive, Combine(clip, dstChild)));
                                                            return;
                                                        }
                                                    }
                                                }

                                                if (iSep + 1 >= target.Length)
                                                {
                                                    break;
                                                }
                                            }

                                            continue;
                                        }

                                        // File copy
                                        if (!sourceInfo.IsFile || checkSize && sourceInfo.Length != targetInfo.Length ||
                                            checkDate && (sourceInfo.LastWriteTimeUtc != targetInfo.LastWriteTimeUtc
                                                          && (!hasInputLastWriteTime ||
                                                              sourceInfo.LastWriteTimeUtc != ctxLastWriteTimeUtc)))
                                        {
                                            continue;
                                        }

                                        // File copy, same name
                                        if (sourceInfo.Name == targetInfo.Name)
                                        {
                                            sourcePath = Combine(RaltezaConstants.BackSlashString,
                                                Combine(srcDrive, clip));
                                            return;
                                        }

                                        // Handle copy with new name
                                        string clipName = Path.GetFileNameWithoutExtension(clip);
                                        string clipExt = Path.GetExtension(clip);
                                        if (!SameNameOrCopy(targetName, targetExt, clipName, clipExt))
                                        {
                                            continue;
                                        }

                                        sourcePath =
                                            Combine(RaltezaConstants.BackSlashString, Combine(srcDrive, clip));
                                        return;
                                    }
                                    else
                                    {
                                        // For other drives the clipboard path is checked on disk.
                                        // A directory runs the same suffix walk with File.Exists,
                                        // and a file is compared by size, time and name.
                                        FileInfo fi = File.Exists(clipboardPath) ? new FileInfo(clipboardPath) : null;
                                        DirectoryInfo di = fi is null ? new DirectoryInfo(clipboardPath) : null;

                                        if (di is not null)
                                        {
                                            for (int iSep = target.IndexOf(@"\");
                                                iSep >= 0;
                                                iSep = iSep + 1 >= target.Length ? -1 : target.IndexOf(@"\", iSep + 1))
                                            {
                                                string parentDir = target.Substring(iSep);
                                                string childPath = di.FullName.TrimEnd(sep) + @"\" + parentDir.TrimStart(sep);

                                                if (File.Exists(childPath))
                                                {
                                                    FileInfo matchingFile = new FileInfo(childPath);
                                                    if (matchingFile != null && matchingFile.Exists)
                                                    {
                                                        if (checkSize == false || matchingFile.Length == targetInfo.Length)
                                                        {
                                                            if (checkDate == false ||
                                                                matchingFile.LastWriteTimeUtc ==
                                                                targetInfo.LastWriteTimeUtc ||
                                                                matchingFile.LastWriteTimeUtc == ctxLastWriteTimeUtc)
                                                            {
                                                                sourcePath = Combine(RaltezaConstants.BackSlashString,
                                                                    Combine(srcDrive, childPath.Substring(clip_root.Length)));
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }

                                                if (iSep + 1 >= target.Length)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                        else if (fi is not null)
                                        {
                                            if (checkSize == false || fi.Length == targetInfo.Length)
                                            {
                                                if (checkDate == false ||
                                                    fi.LastWriteTimeUtc == targetInfo.LastWriteTimeUtc ||
                                                    hasInputLastWriteTime && fi.LastWriteTimeUtc == ctxLastWriteTimeUtc)
                                                {
                                                    // File copy, same name
                                                    if (fi.Name == targetInfo.Name)
                                                    {
                                                        sourcePath = clip;
                                                    }
                                                    else
                                                    {
                                                        // Handle copy with new name
                                                        string clipName = Path.GetFileNameWithoutExtension(clip);
                                                        string clipExt = Path.GetExtension(clip);
                                                        if (SameNameOrCopy(targetName, targetExt, clipName, clipExt))
                                                        {
                                                            sourcePath = Combine(RaltezaConstants.BackSlashString,
                                                                Combine(srcDrive, clip));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, $"IsOnClipboard, target: {targetPath}");
                }
            });

            // When the STA apartment cannot be set, the clipboard is not read and the result is
            // false.
            if (thread.TrySetApartmentState(ApartmentState.STA))
            {
                thread.Start();
                thread.Join();
            }

            if (Log.IsDetailed())
            {
                Log.LogInformation($"IsOnClipboard, target: {targetPath}, source: {sourcePath}");
            }

            // sourcePath is written by the thread's lambda. It is read only after Join, so the
            // value seen here is final.
            clipboardSourcePath = sourcePath;
            return !string.IsNullOrEmpty(sourcePath);
        }
    }
}
