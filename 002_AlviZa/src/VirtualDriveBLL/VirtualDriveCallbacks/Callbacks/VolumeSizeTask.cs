/*
 * Reports a volume's disk space from a cache refreshed in the background, asking the remote
 * directory service about the root path once a minute at most. Callers get the same DiskSpace
 * instance each time, and a finished fetch updates it. The factory returns a never-refreshed
 * DiskSpace when no root directory is given.
 */
using AlviZa.RemoteFileSystemServiceBLL.Services;
using AlviZa.WindowsApi.Types;
using System;
using System.Threading.Tasks;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks
{
    public class VolumeSizeTask : IVolumeSizeTask
    {
        private DateTime _lastTimeCacheWasFetched;
        private const int REFRESH_INTERVAL = 60; // One minute

        private IRemoteDirectoryService _directoryService;
        private DiskSpace _diskSpace;
        private string _rootPath;
        private Task<bool> _diskSpaceTask = Task.FromResult(true);

        public VolumeSizeTask(IRemoteDirectoryService directoryService, string rootPath)
        {
            _rootPath = rootPath;
            // Set a day back so the first GetVolumeSize call finds the cache expired and starts a
            // fetch.
            _lastTimeCacheWasFetched = DateTime.Now.AddDays(-1);
            _diskSpace = new DiskSpace();
            _directoryService = directoryService;
        }

        public DiskSpace GetVolumeSize()
        {
            // The fetch runs on another task, so the call that starts it still returns the old
            // values.
            if (CacheIsExpired()) FetchDiskSpace();

            return _diskSpace;           
        }

        private bool CacheIsExpired()
        {
            // Requiring the previous task to be complete keeps one fetch in flight at a time.
            return (DateTime.Now - _lastTimeCacheWasFetched).TotalSeconds >= REFRESH_INTERVAL && _diskSpaceTask.IsCompleted;
        }

        private void FetchDiskSpace()
        {
            _diskSpaceTask = Task.Run(() =>
            {
                try
                {
                    DiskSpace diskSpace = _directoryService.GetVolumeSize(_rootPath);
                    SetDiskSpace(diskSpace);
                }
                catch
                {
                    // On failure the timestamp still advances, so a failing service is retried
                    // only after another minute.
                    SetDiskSpace(new DiskSpace());
                }

                return true;
            });
        }

        private void SetDiskSpace(DiskSpace diskSpace)
        {
            _lastTimeCacheWasFetched = DateTime.Now;
            // Calls Update on the instance GetVolumeSize hands out, rather than swapping the
            // field.
            _diskSpace.Update(diskSpace);
        }
    }

    public class NoVolumeSizeTask : IVolumeSizeTask
    {
        private DiskSpace _diskSpace = new DiskSpace();
        public DiskSpace GetVolumeSize()
        {
            return _diskSpace;
        }
    }

    public class VolumeSizeTaskFactory
    {
        public static IVolumeSizeTask Create(string rootDirectory, IRemoteDirectoryService directoryService)
        {
            if (String.IsNullOrEmpty(rootDirectory)) return new NoVolumeSizeTask();

            return new VolumeSizeTask(directoryService, rootDirectory);
        }
    }
}
