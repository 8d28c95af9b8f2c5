/*
 * Produces the listing for a directory of the virtual drive, either by asking the remote file
 * system and refreshing the cache or by copying the cached listing. A fresh server listing is
 * filtered, adjusted at the root of stacked shares, given the download times kept in the old
 * cache, and stored. It is then used to clear paths recorded as not found. An empty or null server
 * answer is cached as an empty list. The previous cached list must be read before the new one is
 * stored, because download times and system-file entries are carried over from it.
 */
using AlviZa.LogServiceBLL;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService;
using callback.CBFSConnect;
using AlviZa.SoldaToServerBLL.DTO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AlviZa.HttpClientBLL.Exceptions;
using SoldaTo.Client.Windows.Desktop.ElleVio.Utilities;


namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks.EnumerateDirectory
{
    public class EnumerateFolderDefault : BaseCallback, IEnumerateFolder
    {
        public EnumerateFolderDefault(VirtualDriveConfiguration virtualDriveConfiguration, VirtualDriveService virtualDriveService) : base(virtualDriveConfiguration, virtualDriveService)
        {
        }

        public List<VirtualFileSystemInfo> EnumerateDirectoryContent(List<VirtualFileSystemInfo> fileSystemInfos, CBFSEnumerateDirectoryEventArgs e)
        {
            // The out value is used only below: a lastDownloadTimeUtc of default(DateTime) is
            // treated as having no cached count.
            bool cacheIsExpiredOrFolderNotPresentInCache =
                VirtualDriveService.Services.CachingService.CacheIsExpiredOrFolderNotEnumerated(e.DirectoryName, out DateTime lastDownloadTimeUtc);

            bool isRoot = e.DirectoryName == "\\";

            // At the root of a single-drive or stacked-share setup, the choice between server and
            // cache rests on share counts instead of cache expiry.
            bool bDriveLetterDownloadDisabled1 = isRoot &&
                                                 (VirtualDriveConfiguration.SingleDrive ||
                                                  VirtualDriveConfiguration.StackedShares?.FirstOrDefault() != null);

            bool countIsNotCached = lastDownloadTimeUtc == default(DateTime);

            // Example: three stacked shares with MapperClientEnabled and two entries cached for
            // the root gives 3 != 2, so the root is fetched again. With SingleDrive and no stacked
            // shares the expected count is 0, so any cached root entry forces a fetch, while an
            // empty cached root is reused.
            if (bDriveLetterDownloadDisabled1 && !countIsNotCached)
            {
                var mapperClientSharesCount = VirtualDriveConfiguration.StackedShares?.Count(
                    share => share.MapperClientEnabled) ?? 0;
                var cachedCount = VirtualDriveService.Services.CachingService.Get(e.DirectoryName)?.Count ?? 0;
                countIsNotCached = mapperClientSharesCount != cachedCount;
            }

            List<VirtualFileSystemInfo> cachedList = null;
            if (bDriveLetterDownloadDisabled1 ? countIsNotCached : cacheIsExpiredOrFolderNotPresentInCache)
            {
                Log.LogInformation("Enumerate Directory from server (Cache is expired), " +
                                   $"DirectoryName: {VirtualDriveConfiguration.DriveLetter}{e.DirectoryName}");

                if (!VirtualDriveService.Services.IoService.DirectoryService.Exists(e.DirectoryName))
                {
                    VirtualDriveService.Services.IoService.DirectoryService.CreateDirectory(e.DirectoryName);
                }

                /*
                 * Small hack to implement retry logic when the user has hit the auth-url
                 * handling and this "retry" logic is baked into the
                 * EnumerateDirectoryHandler when dealing with
                 * UserAuthenticationException.
                 */
                bool retry;
                bool retried;

                retry = true;
                retried = false;

                // The old cached list is read before the server call so that its download times
                // and system-file entries can be carried over after the cache is overwritten
                // below.
                cachedList = VirtualDriveService.Services.CachingService.Get(e.DirectoryName);

                // The exception lambda sets retry through the captured local, and retried limits
                // this to one extra pass. At most two server calls are made when an authentication
                // URL comes back.
                while (retry)
                {
                    retry = false;
                    // Get file system info
                    fileSystemInfos = VirtualDriveService.Features.ServerCallExceptionHandler.Handle(
                        () =>
                        {
                            return VirtualDriveService.Services.RemoteFileSystemService.DirectoryService
                                .GetFileSystemInfos(e.DirectoryName);
                        },
                        () => { },
                        (RaltezaHttpClientException ex) =>
                        {
                            if (!string.IsNullOrEmpty(ex.AuthenticationUrl))
                            {
                                // The directory, without leading backslashes, is appended after a
                                // newline, e.g. "\Reports\Q1" adds "\nReports\Q1" to the URL.
                                ex.AuthenticationUrl = $"{ex.AuthenticationUrl}\n{e.DirectoryName.TrimStart(RaltezaConstants.BackSlash)}";
                            }

                            // Whatever this handler returns becomes fileSystemInfos for this
                            // attempt. If it is null or empty, the branch that caches an empty
                            // list runs below.
                            List<VirtualFileSystemInfo> result = VirtualDriveService.Features.ServerCallExceptionHandler
                                .EnumerateDirectoryHandler.Handle(ex);

                            if (!string.IsNullOrEmpty(ex.AuthenticationUrl) && !retried)
                            {
                                retry = retried = true;
                            }

                            return result;
                        });

                }

                //If response is empty enforce a reenumeration and update cache
                if (fileSystemInfos != null && fileSystemInfos.Count > 0)
                {
                    // The filter gets the list in place, before any renaming, download-time
                    // transfer or caching.
                    VirtualDriveService.Features.DirectoryEnumerationFilter.Filter(e.DirectoryName, fileSystemInfos);

                    // Timing is taken only when detailed logging is on, and the result is logged
                    // only above 200 ms.
                    Stopwatch stopWatch = null;
                    if (Log.IsDetailed())
                    {
                        stopWatch = Stopwatch.StartNew();
                    }

                    bool bDlpShareDownloadDisabled = VirtualDriveConfiguration.IsDlpShare(e.DirectoryName);

                    // Unlike the count check above, SingleDrive alone does not turn on the root
                    // folder adjustments.
                    bool bDriveLetterDownloadDisabled = isRoot &&
                                                        VirtualDriveConfiguration.StackedShares
                                                            ?.FirstOrDefault() != null;

                    // downloads and systemFiles are deferred queries over cachedList. They are
                    // enumerated only after the new listing has been stored, but they still read
                    // the old list object.
                    var downloads = cachedList?.Where(x => x.LastDownloadTimeUtc == x.LastWriteTimeUtc);

                    var systemFiles = cachedList?.Where(x => x.Name != null && VirtualDriveService.Services.IoService.PathService
                        .IsWindowsSystemFile(x.Name));

                    if (bDriveLetterDownloadDisabled)
                    {
                        // Each folder gets its first letter upper-cased, e.g. "reports" becomes
                        // "Reports". It is renamed through CreateDLPFolder when the share or that
                        // folder has downloads disabled, and 65536 is added to its Attributes.
                        foreach (VirtualFileSystemInfo virtualReadOnlyWithoutWriteBackFileSystemInfo in fileSystemInfos)
                        {
                            if (virtualReadOnlyWithoutWriteBackFileSystemInfo.IsFolder)
                            {
                                if (!string.IsNullOrEmpty(virtualReadOnlyWithoutWriteBackFileSystemInfo.Name))
                                {
                                    if (!char.IsUpper(virtualReadOnlyWithoutWriteBackFileSystemInfo.Name[0]))
                                    {
                                        virtualReadOnlyWithoutWriteBackFileSystemInfo.Name =
                                            char.ToUpperInvariant(virtualReadOnlyWithoutWriteBackFileSystemInfo.Name[0])
                                                .ToString() + virtualReadOnlyWithoutWriteBackFileSystemInfo.Name
                                                .Substring(1);
                                    }
                                }

                                if (bDlpShareDownloadDisabled || virtualReadOnlyWithoutWriteBackFileSystemInfo.DownloadDisabled)
                                {
                                    virtualReadOnlyWithoutWriteBackFileSystemInfo.Name =
                                        VirtualFileSystemInfo
                                            .CreateDLPFolder(virtualReadOnlyWithoutWriteBackFileSystemInfo.Name)
                                            .Name;
                                }

                                virtualReadOnlyWithoutWriteBackFileSystemInfo.Attributes += 65536;
                            }
                        }
                    }

                    if (downloads != null)
                    {
                        foreach (VirtualFileSystemInfo downloadedInfo in downloads)
                        {
                            // An entry last downloaded at its current write time passes its
                            // LastDownloadTimeUtc to the server entry of the same name, compared
                            // case-insensitively, so the download state survives the refresh.
                            if (downloadedInfo?.Name != null &&
                                downloadedInfo.LastDownloadTimeUtc == downloadedInfo.LastWriteTimeUtc)
                            {
                                var serverInstance = fileSystemInfos?.FirstOrDefault(x =>
                                    x?.Name.Equals(downloadedInfo.Name, StringComparison.OrdinalIgnoreCase) ?? false);

                                if (serverInstance != null)
                                {
                                    serverInstance.LastDownloadTimeUtc =
                                        downloadedInfo.LastDownloadTimeUtc;
                                }
                            }
                        }
                    }

                    VirtualDriveService.Services.IoService.FileService.AppendThumbsDbIfPresent(fileSystemInfos);

                    if (Log.IsDetailed())
                    {
                        Log.LogInformation(
                            $"EnumerateDirectoryContent, {VirtualDriveConfiguration.DriveLetter}{e.DirectoryName}, Count: {fileSystemInfos.Count}");
                    }


                    // The new listing is stored before system files are handled, so those cached
                    // entries are added under their own paths instead of into this list.
                    VirtualDriveService.Services.CachingService.Add(e.DirectoryName, fileSystemInfos);

                    if (systemFiles != null)
                    {
                        // Keys are the directory, one backslash and the name: "\Docs" gives
                        // "\Docs\desktop.ini", and the root "\" trims to empty and gives
                        // "\desktop.ini". Entries already cached under that key are left as they
                        // are.
                        string subFolderKey = e.DirectoryName.TrimEnd(RaltezaConstants.BackSlash) + RaltezaConstants.BackSlash[0];
                        foreach (VirtualFileSystemInfo fileEntry in systemFiles)
                        {
                            if (!VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(subFolderKey + fileEntry.Name, out _))
                            {
                                VirtualDriveService.Services.CachingService.AddVirtualFileSystemInfo(subFolderKey + fileEntry.Name, fileEntry);
                            }
                        }
                    }

                    if (stopWatch != null)
                    {
                        stopWatch.Stop();
                        long elapsedMilliseconds = stopWatch.ElapsedMilliseconds;
                        if (elapsedMilliseconds > 200L)
                        {
                            Log.LogInformation($"Transferring LastDownloadTimeUtc values for " +
                                               $"{VirtualDriveConfiguration.DriveLetter}{e.DirectoryName} took {elapsedMilliseconds} ms");
                        }
                    }

                    // The re-enumeration flag is set to false only after the fresh listing has
                    // been stored.
                    VirtualDriveService.Services.CachingService.EnforceReEnumerationOnDirectory(e.DirectoryName, false);

                    foreach (var fnf in VirtualDriveService.Services.IoService.PathService.GetFilesNotFound())
                    {
                        // Not-found paths use backslashes while FullName is matched with forward
                        // slashes, e.g. "\A\b.txt" is searched as the suffix "/A/b.txt". A path is
                        // cleared only when such an entry is found and reports Exists.
                        var replaceWhat = fnf.Replace('\\', '/');
                        if (fileSystemInfos.FirstOrDefault(x => x.FullName?.EndsWith(replaceWhat, StringComparison.OrdinalIgnoreCase) ?? false)?.Exists ?? false)
                        {
                            if (Log.IsDetailed())
                            {
                                Log.LogInformation($"Enumerate Directory, removed FileNotFound, Path: {fnf}");
                            }
                            VirtualDriveService.Services.IoService.PathService.RemoveFileNotFound(fnf);
                        }
                    }
                }
                else
                {
                    // Update cache
                    VirtualDriveService.Services.CachingService.Add(e.DirectoryName, new List<VirtualFileSystemInfo>());

                    if (Log.IsDetailed())
                    {
                        Log.LogInformation(
                            $"EnumerateDirectoryContent, {VirtualDriveConfiguration.DriveLetter}{e.DirectoryName}, Count: 0");
                    }

                    // As in the non-empty branch, the flag is set to false after the empty list
                    // has been stored for the directory.
                    VirtualDriveService.Services.CachingService.EnforceReEnumerationOnDirectory(e.DirectoryName, false);
                }
            }
            else
            {
                Log.LogInformation($"Enumerate Directory from cache, DirectoryName: {VirtualDriveConfiguration.DriveLetter}{e.DirectoryName}");

                // ToList gives the caller a separate list, so adding or removing items does not
                // touch the cache. The entry objects are shared, though, so the renaming below
                // also changes them in the cache.
                cachedList = VirtualDriveService.Services.CachingService.Get(e.DirectoryName);

                //Get cached content
                fileSystemInfos = cachedList?.ToList() ?? new List<VirtualFileSystemInfo>();

                // This check leaves out SingleDrive, so it follows the server branch's renaming
                // rule rather than the share-count rule.
                if (e.DirectoryName == "\\" && VirtualDriveConfiguration.StackedShares?.FirstOrDefault() != null)
                {
                    //If current folder is Root folder. Set if needed first letter to uppercase (for sorting)
                    foreach (VirtualFileSystemInfo virtualFileSystemInfo in fileSystemInfos)
                    {
                        if (virtualFileSystemInfo.IsFolder)
                        {
                            if (!string.IsNullOrEmpty(virtualFileSystemInfo.Name))
                            {
                                if (!char.IsUpper(virtualFileSystemInfo.Name[0]))
                                {
                                    virtualFileSystemInfo.Name = char.ToUpperInvariant(virtualFileSystemInfo.Name[0]).ToString() + virtualFileSystemInfo.Name.Substring(1);
                                }
                            }
                        }
                    }
                }
            }

            return fileSystemInfos;
        }
    }
}
