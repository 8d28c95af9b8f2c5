/*
 * Answers the file-system driver's get-file-info request for one path by filling the event
 * arguments with existence, times, size and attributes. A pluggable IGetFileInfo pre-check runs
 * first. Fixed names and locally tracked paths are then answered as missing without any lookup. A
 * cached entry is used while it is fresh. Otherwise the remote directory and file services are
 * queried inside the server-call exception handler, with one retry when the failure carries an
 * authentication URL. Entries that exist are written back to the cache, missing ones go on the
 * not-found list, and exceptions become result codes.
 */
using System;
using System.IO;
using System.Linq;
using callback.CBFSConnect;
using AlviZa.HttpClientBLL.Exceptions;
using AlviZa.HttpClientBLL.Types;
using AlviZa.LogServiceBLL;
using AlviZa.VirtualDriveBLL.Common;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features;
using ServerCallExceptionHandlerFeature = AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.ServerCallExceptionHandlerFeature;
using VirtualDriveEventDispatcherFeature = AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks.GetFileInfo
{
    public class GetFileInfoCallback : BaseCallback, ICbGetFileInfo
    {
        /// <summary>
        /// Written to e.ResultCode when the session or access token has expired, or when the logged
        /// exception text reports a cancelled task.
        /// </summary>
        private const int ServerUnavailableErrorCode = -2147483638;

        /// <summary>
        /// This pre-check is chosen by GetFileInfoFactory. When it refuses a path, the method
        /// returns with FileExists still false.
        /// </summary>
        private IGetFileInfo _getFileInfo;

        public GetFileInfoCallback(VirtualDriveConfiguration virtualDriveConfiguration, VirtualDriveService virtualDriveService, IGetFileInfo getFileInfo) : base(virtualDriveConfiguration, virtualDriveService)
        {
            _getFileInfo = getFileInfo;
        }

        public void CBGetFileInfo(object sender, CBFSGetFileInfoEventArgs e)
        {
            // Starts as not found, so every early return below reports the path as missing.
            e.FileExists = false;
            if (!_getFileInfo.CanGetFileInfo(e))
            {
                return;
            }
            // Fixed names such as autorun and desktop files, paths ending in a space or
            // non-breaking space, and paths marked as moved locally are answered as missing
            // without touching the cache or the server.
            if (e.FileName.StartsWith("\\avast!") || e.FileName.StartsWith("\\##") ||
                e.FileName == @"\DCIM" || e.FileName == @"\AutoRun.inf" || e.FileName == @"\Desktop.ini"
                    || e.FileName.EndsWith(@"\.git") || e.FileName.EndsWith(@"\HEAD") || e.FileName.EndsWith(" ")
                    || e.FileName.EndsWith("\u00A0") || VirtualDriveService.Services.IoService.PathService.IsFileMovedLocally(e.FileName))
            {
                return;
            }
            // Paths already recorded as not found are skipped. That record is added or removed
            // further down, based on the remote lookup result.
            if (VirtualDriveService.Services.IoService.PathService.IsFileNotFound(e.FileName))
            {
                return;
            }

            // Freshness limits for cache entries; files and folders use separate intervals.
            double fileRefreshInterval = VirtualDriveService.Services.CachingService.FILE_REFRESH_INTERVAL;
            int directoryRefreshInterval = VirtualDriveService.Services.CachingService.DIRECTORY_REFRESH_INTERVAL;
            // Null means the kind of entry is still unknown. This value decides which remote
            // endpoint is tried first.
            bool? isFile = null;

            string FilePath = VirtualDriveService.Services.IoService.PathService.GetFilePath(e.FileName);

            try
            {
                VirtualFileSystemInfo virtualFileSystemInfo = null;
                bool retrieveVirtualFileSystemInfo = true;
                bool existsInCache = false;
                if (VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(e.FileName, out virtualFileSystemInfo))
                {
                    // Kept only for the detailed log message written when the remote lookup finds
                    // nothing.
                    existsInCache = virtualFileSystemInfo.Exists;

                    // A remapped entry is answered straight from the cache, with no freshness
                    // check and no remote call.
                    if (virtualFileSystemInfo.Remapped)
                    {
                        e.AssignFrom(virtualFileSystemInfo);
                        return;
                    }
                    if (virtualFileSystemInfo.Exists)
                    {
                        // Makes sure a cached folder also exists locally, through the IO directory
                        // service, before it is reported.
                        if (virtualFileSystemInfo.IsFolder && !VirtualDriveService.Services.IoService.DirectoryService.Exists(e.FileName)) VirtualDriveService.Services.IoService.DirectoryService.CreateDirectory(e.FileName);
                        // A fresh entry needs no remote lookup; a stale one normally does.
                        if (virtualFileSystemInfo.RefreshNeeded(virtualFileSystemInfo.IsFile ? fileRefreshInterval : directoryRefreshInterval))
                        {
                            if (virtualFileSystemInfo.IsFolder)
                            {
                                // A stale top-level folder is not re-read from the server when the
                                // drive is a single drive or has stacked shares; the cached entry
                                // is used instead. A top-level folder has exactly one backslash,
                                // as in \Share.
                                if (1 == e.FileName.Count(c => c == '\\'))
                                {
                                    if ((VirtualDriveConfiguration.SingleDrive ||
                                        VirtualDriveConfiguration.StackedShares?.FirstOrDefault() != null))
                                    {
                                        retrieveVirtualFileSystemInfo = false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            retrieveVirtualFileSystemInfo = false;
                        }
                        // Passes the cached kind on, so the remote lookup can skip the directory
                        // query for known files.
                        isFile = virtualFileSystemInfo.IsFile;
                    }
                }
                else if (File.Exists(FilePath))
                {
                    // Not in the cache, so the local path decides the kind. A local file skips the
                    // directory query and goes straight to the file endpoint.
                    isFile = true;
                }
                else if (Directory.Exists(FilePath))
                {
                    isFile = false;
                }
                if (retrieveVirtualFileSystemInfo)
                {
                    // System files, newly created files and files this client holds a lock on are
                    // not looked up remotely. The cached entry supplies the result or, failing
                    // that, the local IO service.
                    if (VirtualDriveService.Services.IoService.PathService.IsWindowsSystemFile(e.FileName) || (VirtualDriveService.Services.IoService.PathService.IsNewFile(e.FileName) || VirtualDriveService.Services.FileLockService.IsFileLockedByMe(e.FileName)))
                    {
                        retrieveVirtualFileSystemInfo = false;
                    }
                }
                
                if (retrieveVirtualFileSystemInfo)
                {
                    // The loop runs a second time only when the first call failed with an
                    // authentication URL. The retried flag caps it at one retry.
                    bool retry = true;
                    bool retried = false;
                    while (retry)
                    {
                        retry = false;
                        virtualFileSystemInfo = VirtualDriveService.Features.ServerCallExceptionHandler.Handle(() =>
                        {
                            // The cache is read again inside the handler. A fresh entry is
                            // returned as is. A stale one passes on its kind and last download
                            // time and is then discarded.
                            VirtualFileSystemInfo remoteInfo = VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(e.FileName);
                            DateTime lastDownloadTimeUtc = default(DateTime);
                            if (remoteInfo != null)
                            {
                                if (!remoteInfo.RefreshNeeded(remoteInfo.IsFile ? fileRefreshInterval : directoryRefreshInterval))
                                {
                                    return remoteInfo;
                                }
                                isFile = remoteInfo.IsFile;
                                lastDownloadTimeUtc = remoteInfo.LastDownloadTimeUtc;
                                remoteInfo = null;
                            }
                            // The directory endpoint is tried first unless the path is known to be
                            // a file, so null and false both query it.
                            if (isFile != true)
                            {
                                remoteInfo = VirtualDriveService.Services.RemoteFileSystemService.DirectoryService.GetDirectoryInfo(e.FileName);
                            }
                            // The file endpoint is asked only when no existing directory was found
                            // and the name holds no percent escapes. For example, \a%20b unescapes
                            // to \a b; the strings differ, so the file query is skipped.
                            if (remoteInfo?.Exists != true && Uri.UnescapeDataString(e.FileName) == e.FileName)
                            {
                                remoteInfo = VirtualDriveService.Services.RemoteFileSystemService.FileService.GetFileInfo(e.FileName);
                            }
                            if (!string.IsNullOrEmpty(remoteInfo?.Name))
                            {
                                // Carries over the download time from the stale cache entry, or
                                // default(DateTime) when there was none.
                                remoteInfo.LastDownloadTimeUtc = lastDownloadTimeUtc;
                                if (remoteInfo.Exists)
                                {
                                    VirtualDriveService.Services.IoService.PathService.RemoveFileNotFound(e.FileName);
                                }
                            }
                            // A missing result is recorded, so the not-found check near the top
                            // answers later requests for this path without a server call.
                            if (remoteInfo == null || !remoteInfo.Exists)
                            {
                                VirtualDriveService.Services.IoService.PathService.AddFileNotFound(e.FileName);
                                if (Log.IsDetailed())
                                {
                                    Log.LogInformation($"CbGetFileInfo, FileName2: {VirtualDriveConfiguration.DriveLetter}{e.FileName}, AddFileNotFound, in cache? {existsInCache}");
                                }
                            }
                            return remoteInfo;
                        }, () => { VirtualDriveService.Features.ServerCallExceptionHandler.GetFileInfoHandler.Reset(); }, ex =>
                        {
                            ServerCallExceptionHandlerFeature.GetFileInfoHandler getFileInfoHandler = VirtualDriveService.Features.ServerCallExceptionHandler.GetFileInfoHandler;
                            string fileName = e.FileName;
                            RaltezaHttpClientException ex2 = ex;
                            // The fallback result for this failure comes from the handler, with an
                            // empty info for the path as the default it may use.
                            VirtualFileSystemInfo result = getFileInfoHandler.Handle(fileName, ex2, () => VirtualFileSystemInfo.CreateEmptyVirtualFileSystemInfo(e.FileName));
                            // An expired session or token sets the failure code, and the exception
                            // is not logged.
                            if (ex.Message.Contains("Session is expired!") || ex.Message.Contains("Access token has expired"))
                            {
                                e.ResultCode = ServerUnavailableErrorCode;
                            }
                            else if (string.IsNullOrEmpty(ex.AuthenticationUrl))
                            {
                                // Failures without an authentication URL are logged in full. A
                                // cancelled task also sets the failure code.
                                string exceptionDetails = Log.ExceptionToString(ex);
                                Log.LogException("CBGetFileInfo, FileName: " + e.FileName + ", " + exceptionDetails);
                                if (exceptionDetails.Contains("A task was canceled."))
                                {
                                    e.ResultCode = ServerUnavailableErrorCode;
                                }
                            }
                            // With an authentication URL, the first failure returns null and sets
                            // retry. The while loop then calls the server again after the
                            // operation timeout is reset. A second such failure returns the
                            // handler's result instead.
                            if (!string.IsNullOrEmpty(ex.AuthenticationUrl) && !retried)
                            {
                                retry = (retried = true);
                                (sender as CBFS)?.ResetTimeout(0);
                                return null;
                            }
                            return result;
                        });
                    }
                }
                // Only existing entries are cached, in the file or the directory store according
                // to their kind.
                if (virtualFileSystemInfo != null && virtualFileSystemInfo.Exists)
                {
                    if (virtualFileSystemInfo.IsFile)
                    {
                        VirtualDriveService.Services.CachingService.AddVirtualFileSystemInfo(e.FileName, virtualFileSystemInfo);
                    }
                    else
                    {
                        VirtualDriveService.Services.CachingService.AddVirtualDirectorySystemInfo(e.FileName, virtualFileSystemInfo);
                    }
                }
                // Null here means neither the cache nor the remote lookup gave a result, so the
                // local IO service is the last source.
                if (virtualFileSystemInfo == null)
                {
                    virtualFileSystemInfo = VirtualDriveService.Services.IoService.FileService.GetVirtualFileSystemInfo(e.FileName);
                }
                // A missing entry, or one without a name, is reported as not existing.
                if (virtualFileSystemInfo == null || !virtualFileSystemInfo.Exists || string.IsNullOrEmpty(virtualFileSystemInfo.Name))
                {
                    if (Log.IsDetailed())
                    {
                        Log.LogInformation("FileName: " + e.FileName + " not found in cache");
                    }
                    e.FileExists = false;
                    return;
                }
                // Stored times are UTC and are converted to local time for the driver. Last access
                // is reported as tick zero.
                e.CreationTime = virtualFileSystemInfo.CreationTimeUtc.ToLocalTime();
                e.LastAccessTime = new DateTime(0L);
                e.LastWriteTime = virtualFileSystemInfo.LastWriteTimeUtc.ToLocalTime();
                if (!virtualFileSystemInfo.IsFile)
                {
                    // Folders always report size zero.
                    e.Size = 0L;
                }
                else
                {
                    e.Size = virtualFileSystemInfo.Length;
                    // Files that are empty, have a blocked or not-allowed extension, or exceed the
                    // maximum size are reported with size zero. The allocation size below follows
                    // this value.
                    if (e.Size == 0L || VirtualDriveService.Features.BlockedFileExtensions.IsBlockedExtension(virtualFileSystemInfo.Extension) || VirtualDriveService.Features.AllowedFileExtensions.IsNotAllowedExtension(virtualFileSystemInfo.Extension) ||
                       VirtualDriveService.Features.MaximumAllowedFileSize.FileExceedsMaximumFileSizeAllowed(virtualFileSystemInfo.Length))
                    {
                        e.Size = 0L;
                    }
                }
                // Attributes pass through FileAttributes and uint before widening to long, so the
                // 32-bit value is zero-extended rather than sign-extended.
                e.Attributes = (long)(uint)((FileAttributes)virtualFileSystemInfo.Attributes);
                e.AllocationSize = e.Size;
                // Fixed values: one hard link and no file id.
                e.HardLinkCount = 1;
                e.FileId = 0L;
                e.FileExists = virtualFileSystemInfo.Exists;
            }
            catch (RaltezaHttpClientException ex)
            {
                // HTTP client failures raised outside the handler are shown to the user. The
                // message is parsed as server content, or a generic message with the drive path is
                // used instead. It is sent as a taskbar error event and then mapped to a result
                // code.
                HttpServerContent httpServerContent = VirtualDriveService.Services.UtilityService.TryDeserializeObjectOrAssignDefault(ex.Message, HttpServerContent.Create("Server Error: Can not get file info " + VirtualDriveConfiguration.DriveLetter + e.FileName));
                VirtualDriveService.Features.VirtualDriveEventDispatcher.Invoke(this, VirtualDriveEventDispatcherFeature.VirtualDriveEventArgs.Create(httpServerContent.GetUserReadableMessage(), VirtualDriveEventDispatcherFeature.VirtualDriveEventType.Error, VirtualDriveEventDispatcherFeature.VirtualDriveEventMessageWindowKind.TaskBar));
                e.ResultCode = ExceptionToErrorCode(Callback.CBGetFileInfo, e.FileName, ex);
            }
            catch (Exception ex2)
            {
                // Any other exception is only mapped to a result code through the base class.
                e.ResultCode = ExceptionToErrorCode(Callback.CBGetFileInfo, e.FileName, ex2);
            }
        }
    }
}
