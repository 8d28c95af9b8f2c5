using System;
using System.Collections.Concurrent;
using System.IO;
using AlviZa.LogServiceBLL;
using AlviZa.RemoteFileSystemServiceBLL.Services;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Services.FileLockServiceBLL;

namespace AlviZa.VirtualDriveBLL.Services.FileLockServiceBLL
{
    /// <summary>
    /// The server locks this client holds, by drive path. Locks are taken on the server before a
    /// file is written, refreshed by the drive's timer and released on close or unmount.
    /// </summary>
    public class FileLockService
    {
        private readonly IRemoteFileService _remoteFileService;
        private readonly ILogService _logService;
        private readonly Lazy<LockUnlockTask> _lockUnlockTask;
        private readonly ConcurrentDictionary<string, FileLock> _locks =
            new ConcurrentDictionary<string, FileLock>(StringComparer.OrdinalIgnoreCase);

        public FileLockService(IRemoteFileService remoteFileService, ILogService logService,
            VirtualDriveEvents virtualDriveEvents, VirtualDriveEventDispatcher virtualDriveEventDispatcher)
        {
            _remoteFileService = remoteFileService;
            _logService = logService;
            // Its worker runs for the life of the process, so it starts only when a lock is queued.
            _lockUnlockTask = new Lazy<LockUnlockTask>(() => new LockUnlockTask(remoteFileService));
        }

        public bool IsFileLockedByMe(string path)
        {
            return _locks.TryGetValue(path, out FileLock fileLock) && fileLock.IsLocked;
        }

        /// <summary>False when another session holds a lock or the file is open directly on the server.</summary>
        public bool CanLockFile(string path)
        {
            return _remoteFileService.IsFileLocked(path)?.CanLock() != false;
        }

        /// <summary>
        /// Takes the server lock. Without waitForResponse the request is queued and the lock counts
        /// as taken. A server without lock support (no answer) lets the file open unlocked.
        /// </summary>
        public bool LockFile(string path, FileShare fileShare, bool waitForResponse, bool coEdit)
        {
            var fileLock = new FileLock { IsLocked = true, LockType = coEdit ? LockType.CoEdit : LockType.Exclusive };
            if (!waitForResponse)
            {
                _lockUnlockTask.Value.Lock(path);
            }
            else
            {
                IsLocked2Info info = _remoteFileService.LockFile(path, coEdit);
                if (info == null)
                {
                    return true;
                }

                if (!info.LockedByMySessionId && !info.LockedByMySessionIdForCoEdit)
                {
                    return false;
                }
            }

            _locks[path] = fileLock;
            return true;
        }

        /// <summary>
        /// Releases a lock this client holds. The call is made at once, so a lock taken again right
        /// after is not undone by a late unlock; a failure is only logged, so a close never fails on it.
        /// </summary>
        public void UnlockFile(string path)
        {
            if (!_locks.TryRemove(path, out _))
            {
                return;
            }

            try
            {
                _remoteFileService.UnlockFile(path);
            }
            catch (Exception ex)
            {
                _logService.TraceInformation($"UnlockFile, FileName: {path}, {Log.ExceptionToString(ex)}");
            }
        }

        /// <summary>Takes every held lock again, so the server does not let it expire.</summary>
        public void RefreshLocks()
        {
            foreach (var pair in _locks)
            {
                try
                {
                    _remoteFileService.LockFile(pair.Key, pair.Value.LockType == LockType.CoEdit);
                }
                catch (Exception ex)
                {
                    _logService.TraceInformation($"RefreshLocks, FileName: {pair.Key}, {Log.ExceptionToString(ex)}");
                }
            }
        }

        /// <summary>Unlocks every held lock on the server before the drive goes away.</summary>
        public void ReleaseLocks()
        {
            foreach (string path in _locks.Keys)
            {
                UnlockFile(path);
            }
        }
    }
}
