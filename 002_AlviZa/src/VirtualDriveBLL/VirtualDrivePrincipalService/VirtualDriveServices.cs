/*
 * Builds the shared service set for a virtual drive and runs its housekeeping once a minute.
 * Remote, IO, log and utility services are injected. The caching, file-process and file-lock
 * services are created here from the configuration and the injected pieces. A timer runs the
 * long-running-uploads action and then refreshes file locks every minute, until StopTimer halts it
 * and releases the locks.
 */
using AlviZa.CachingServiceBLL;
using AlviZa.IOServiceBLL;
using AlviZa.LogServiceBLL;
using AlviZa.RemoteFileSystemServiceBLL;
using AlviZa.UtilityServiceBLL;
using AlviZa.VirtualDriveBLL.Services.FileLockServiceBLL;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Services.FileProcessServiceBLL;
using System;
using System.Threading;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService
{
    public class VirtualDriveServices
    {
        private readonly IRemoteFileSystemService _remoteFileSystemService;
        private readonly IOService _ioService;
        private readonly ILogService _logService;
        private readonly UtilityService _utilityService;
        private readonly FileProcessService _fileProcessService;
        private readonly FileLockService _fileLockService;   
        private Action _longRunningUploadsAction;

        public IRemoteFileSystemService RemoteFileSystemService => _remoteFileSystemService;
        public IOService IoService => _ioService;
        
        public CachingService CachingService { get; }
        
        public ILogService LogService => _logService;
        
        public UtilityService UtilityService => _utilityService;    

        public FileProcessService FileProcessService => _fileProcessService;
        public FileLockService FileLockService => _fileLockService;

        public VirtualDriveServices(
                VirtualDriveConfiguration virtualDriveConfiguration,
                IRemoteFileSystemService remoteFileSystemService,
                IOService ioService,
                ILogService logService,
                UtilityService utilityService,
                VirtualDriveEvents virtualDriveEventsService,
                VirtualDriveEventDispatcher virtualDriveEventDispatcher,
                Action longRunningUploadsAction
            )
        {
            _remoteFileSystemService = remoteFileSystemService;
            _ioService = ioService;
            _logService = logService;
            // Cache refresh settings come from the configuration, and paths are resolved through
            // the IO service's PathService.
            CachingService = new CachingService(_ioService.PathService, virtualDriveConfiguration.RefreshDirectoryCache, virtualDriveConfiguration.RefreshFileCache);
            _utilityService = utilityService;
            _longRunningUploadsAction = longRunningUploadsAction;
            _fileProcessService = new FileProcessService();
            // Locks go through the remote file service. Lock events and messages go to the given
            // events object and dispatcher.
            _fileLockService = new FileLockService(_remoteFileSystemService.FileService, _logService, virtualDriveEventsService, virtualDriveEventDispatcher);

            var interval = TimeSpan.FromMinutes(1);
            // The first tick comes one minute after construction, not at once, and each tick runs
            // on a thread-pool thread.
            timer = new Timer(
                 callback: e =>
                 {
                     // The uploads action runs before the lock refresh on every tick.
                     _longRunningUploadsAction.Invoke();
                     _fileLockService.RefreshLocks();
                 },
                 state: null,
                 dueTime: interval,
                 period: interval);
        }
        
        /// <summary>
        /// The null initializer runs before the constructor body, so the timer assigned there is
        /// kept.
        /// </summary>
        private Timer? timer = null;

        public void StopTimer()
        {
            // Change stops future ticks but does not wait for a tick already running. Locks are
            // released only after the ticks are stopped.
            timer.Change(Timeout.Infinite, Timeout.Infinite);
            _fileLockService.ReleaseLocks();
        }
    }
}
