/*
 * Sends remote lock and unlock requests from one background task so callers never wait for the
 * server. Lock and Unlock enqueue an operation and return at once. The worker takes operations in
 * FIFO order and calls the remote file service, so a lock followed by an unlock of the same path
 * reaches the server in that order.
 */
using AlviZa.RemoteFileSystemServiceBLL.Services;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Services.FileLockServiceBLL;

public class LockUnlockTask
{
    private IRemoteFileService _remoteFileService;

    private BlockingCollection<Operation> _queue; 

    private Task _workerTask;

    public LockUnlockTask(IRemoteFileService remoteFileService)
    {
        _remoteFileService = remoteFileService;
        _queue = new BlockingCollection<Operation>(new ConcurrentQueue<Operation>());
        _workerTask = Task.Run(Run);
    }

    public void Lock(string filePath)
    {
        _queue.Add(Operation.Create(filePath, true));
    }

    public void Unlock(string filePath)
    {
        _queue.Add(Operation.Create(filePath, false));
    }

    private void Run()
    {
        while (true)
        {
            // Take blocks while the queue is empty. The loop has no exit, so the worker runs for
            // as long as the process does.
            var op = _queue.Take();
            if (op.LockFile)
            {
                _remoteFileService.LockFile(op.FilePath, false);
            }
            else
            {
                _remoteFileService.UnlockFile(op.FilePath);
            }
        }
    }

    /// <summary>
    /// Immutable request, where LockFile true means lock and false means unlock.
    /// </summary>
    private class Operation
    {
        public string FilePath { get; private set; }
        public bool LockFile { get; private set; }

        private Operation(string filePath, bool lockFile)
        {
            FilePath = filePath;
            LockFile = lockFile;
        }

        public static Operation Create(string filePath, bool lockFile)
        {
            return new Operation(filePath, lockFile);
        }
    }
}
