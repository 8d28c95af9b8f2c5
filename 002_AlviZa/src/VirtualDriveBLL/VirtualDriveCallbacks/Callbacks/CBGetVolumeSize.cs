/*
 * Reports the virtual drive's free and total space in 512-byte sectors. It answers at once from a
 * cached DiskSpace and refreshes that cache in a background task. A call starts a fetch only when
 * the cache is older than REFRESH_INTERVAL seconds, no fetch is running and _returnedDefault is
 * still false. The task asks the remote file system service for the root drive's volume size, and
 * shares _fetching, _returnedDefault, _authorizationRequired and _lastFetched with the callback.
 * Nothing clears _returnedDefault, so once it is set no fetch starts again and the last cached
 * values (at first a new DiskSpace) are reported.
 */
using callback.CBFSConnect;
using AlviZa;
using AlviZa.HttpClientBLL.Exceptions;
using AlviZa.Services.ExceptionServices;
using AlviZa.Services.Models;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService;
using AlviZa.WindowsApi.Types;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks
{
    class CBGetVolumeSize : BaseCallback
    {
        private readonly VirtualDriveEvents _virtualDriveEvents;
        /// <summary>
        /// Cached sizes; replaced only by a fetched result that is not null, empty or default.
        /// </summary>
        private DiskSpace _diskSpace;
        private readonly object _lock;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first call sees a huge age and a fetch is due at
        /// once.
        /// </summary>
        private DateTime _lastFetched;
        /// <summary>
        /// True while a background fetch runs, so a second one is not started; the task's finally
        /// block clears it.
        /// </summary>
        private bool _fetching;
        /// <summary>
        /// Once true, it stops all later fetches: the provider gives no size, the result is
        /// unusable, or the fetch failed.
        /// </summary>
        private bool _returnedDefault;
        /// <summary>
        /// Set by the first failure that carries an authentication URL; a second such failure sets
        /// _returnedDefault.
        /// </summary>
        private bool _authorizationRequired;
        /// <summary>
        /// Seconds between fetches; a slow response lowers it to SLOW_RESPONSE_REFRESH_INTERVAL.
        /// </summary>
        private int REFRESH_INTERVAL = 300;
        private int SLOW_RESPONSE_REFRESH_INTERVAL = 3;
        private int SLOW_RESPONSE_THRESHOLD = 86400;

        public CBGetVolumeSize(VirtualDriveConfiguration virtualDriveConfiguration, VirtualDriveService virtualDriveService, VirtualDriveEvents virtualDriveEvents) : base(virtualDriveConfiguration, virtualDriveService)
        {
            _virtualDriveEvents = virtualDriveEvents;
            _diskSpace = new DiskSpace();
            _lock = new object();
            _lastFetched = new DateTime();
            _fetching = false;
            _returnedDefault = false;
            _authorizationRequired = false;
        }

        public void GetVolumeSize(object sender, CBFSConnect.CBFSGetVolumeSizeEventArgs e)
        {
            // The cache is reported first, before any refresh; integer division drops a partial
            // sector, e.g. 1000 free bytes give 1 sector.
            e.AvailableSectors = _diskSpace.TotalNumberOfFreeBytes / 512;
            e.TotalSectors = _diskSpace.TotalNumberOfBytes / 512;
            var now = DateTime.Now;
            var lastFetchedAge = (now - _lastFetched).TotalSeconds;
            if (!_returnedDefault && !_fetching)
            {
                // With REFRESH_INTERVAL at 300, an age of 301 seconds starts a fetch and 300 does
                // not.
                if (lastFetchedAge > REFRESH_INTERVAL && !string.IsNullOrEmpty(VirtualDriveConfiguration.RootDrive))
                {
                    lock (_lock)
                    {
                        // Set inside the lock, before the task starts, so later calls see a fetch
                        // in progress.
                        _fetching = true;
                        Task.Run(() =>
                        {
                            Stopwatch stopWatch = null;
                            try
                            {
                                // The provider check runs only while nothing has been cached yet.
                                if (_diskSpace.IsDefault() && !_returnedDefault)
                                {
                                    // RootDrive is read as "provider<mwdsep>path"; with no
                                    // separator (-1) or an empty prefix (0) the check is skipped
                                    // and the remote query runs.
                                    int ind = VirtualDriveConfiguration.RootDrive.IndexOf("<mwdsep>");
                                    if (ind > 0)
                                    {
                                        string provider = VirtualDriveConfiguration.RootDrive.Substring(0, ind);
                                        // These providers get the default sizes without a remote
                                        // query.
                                        if (provider == "AzureBlobStorage" || provider == "AzureDataLakeStorage" ||
                                            provider == "OneDrive" || provider == "SharePoint")
                                        {
                                            _returnedDefault = true;
                                        }
                                        else if(provider == "AzureFileShare")
                                        {
                                            // This provider is queried until an authentication
                                            // failure has been seen, then it gets the defaults.
                                            if (_authorizationRequired)
                                            {
                                                _returnedDefault = true;
                                            }

                                        }
                                    }
                                }
                                if (!_returnedDefault)
                                {
                                    stopWatch = Stopwatch.StartNew();
                                    var diskSpace = VirtualDriveService.Services.RemoteFileSystemService.DirectoryService.GetVolumeSize(this.VirtualDriveConfiguration.RootDrive);
                                    stopWatch.Stop();
                                    int seconds = stopWatch.Elapsed.Seconds;
                                    if (seconds > SLOW_RESPONSE_THRESHOLD)
                                    {
                                        // If slower than threshold, set refresh interval to something more manageable. Don't call this regularly with a slow response.
                                        REFRESH_INTERVAL = SLOW_RESPONSE_REFRESH_INTERVAL;
                                        if(LogServiceBLL.Log.IsDetailed())
                                        {
                                            // Turns "P<mwdsep>Q" into ["P","Q"] and logs "Q"; with
                                            // no separator it logs DriveLetter instead.
                                            var drivePath = this.VirtualDriveConfiguration.RootDrive.Replace("<mwdsep>", "|").Split(new char[] { '|' });
                                            string drive = drivePath.Length > 1 ? drivePath[1] : this.VirtualDriveConfiguration.DriveLetter;
                                            LogServiceBLL.Log.LogInformation($"GetVolumeSize, Drive: {drive}, Took: {seconds}s");
                                        }
                                    }
                                    // An unusable result keeps the old cache and stops further
                                    // fetches.
                                    if (diskSpace == null || diskSpace.IsEmpty() || diskSpace.IsDefault())
                                    {
                                        _returnedDefault = true;
                                    }
                                    else
                                    {
                                        // The new values are stored and also written into the
                                        // event arguments.
                                        _diskSpace = diskSpace;
                                        e.AvailableSectors = _diskSpace.TotalNumberOfFreeBytes / 512;
                                        e.TotalSectors = _diskSpace.TotalNumberOfBytes / 512;
                                    }
                                    // Set only when the remote query ran; the next fetch comes one
                                    // REFRESH_INTERVAL later.
                                    _lastFetched = now;
                                }
                                return;
                            }
                            catch (RaltezaHttpClientException ex)
                            {
                                // A failure without an authentication URL is logged and ends
                                // fetching for good.
                                if (string.IsNullOrEmpty(ex.AuthenticationUrl))
                                {
                                    LogServiceBLL.Log.LogException(ex, "GetVolumeSize, " + this.VirtualDriveConfiguration.DriveLetter);
                                    _returnedDefault = true;
                                }
                                else
                                {
                                    if (_authorizationRequired)
                                    {
                                        _returnedDefault = true;
                                    }
                                    else
                                    {
                                        _authorizationRequired = true;
                                        // Resetting the fetch time delays the single retry by a
                                        // full refresh interval.
                                        _lastFetched = now;
                                    }
                                }
                                return;
                            }
                            catch (Exception ex)
                            {
                                // Any other failure is logged with the drive letter, or "" if it
                                // is null, and stops fetching.
                                LogServiceBLL.Log.LogException(ex, this.VirtualDriveConfiguration.DriveLetter??"");
                                _returnedDefault = true;
                                return;
                            }
                            finally
                            {
                                // Cleared on every exit path, so a later call can start a new
                                // fetch unless _returnedDefault was set.
                                _fetching = false;
                                stopWatch?.Stop();
                            }
                        });
                    }
                }
            }
        }
    }
}
