/*
 * Counts file-operation callbacks and raises ExceedsAllowedFileOperationNumber once too many
 * arrive within a time window. The factory returns a non-counting watcher when either limit is
 * zero, and otherwise the enabled watcher. The enabled watcher starts a background task in its
 * constructor. OperationExecuted only queues the operation, so callers never wait on the counting.
 * The background loop drains the queue, counts operations against a window of _seconds, and fires
 * the event once when the loop ends.
 */
using AlviZa.VirtualDriveBLL.VirtualDriveCallbacks;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveCallbackWatcherFeature;

public interface IVirtualDriveCallbackWatcher
{
    event Action ExceedsAllowedFileOperationNumber;

    void OperationExecuted(string filePath, Callback callback);
}

/// <summary>
/// Used when the limit is turned off: callbacks are not counted and the event never fires.
/// </summary>
public class VirtualDriveCallbackWatcherDisabled : IVirtualDriveCallbackWatcher
{
    public event Action ExceedsAllowedFileOperationNumber;

    public void OperationExecuted(string filePath, Callback callback)
    {
    }

    public event EventHandler CanExecuteChanged { add => throw new NotSupportedException(); remove => throw new NotSupportedException(); }
}

public class VirtualDriveCallbackWatcherEnabled : IVirtualDriveCallbackWatcher
{
    private readonly int _numberOfFileOperations;
    private readonly int _seconds;
    /// <summary>
    /// Thread-safe hand-off from callers on any thread to the single consumer loop in
    /// ProcessFileOperation.
    /// </summary>
    private BlockingCollection<FileOperation> _operationListQueue;
    private Task _runner;

    public event Action ExceedsAllowedFileOperationNumber;

    public VirtualDriveCallbackWatcherEnabled(int numberOfFileOperations, int seconds)
    {
        _numberOfFileOperations = numberOfFileOperations;
        _seconds = seconds;
        _operationListQueue = new BlockingCollection<FileOperation>();
        // Counting starts immediately, before any handler can subscribe to the event.
        _runner = Task.Run(() => ProcessFileOperation());
    }

    public void OperationExecuted(string filePath, Callback callback)
    {
        _operationListQueue.Add(FileOperation.Create(filePath, callback));
    }

    private void ProcessFileOperation()
    {
        var currentNumberOfOperations = 0;
        var firstOperation = DateTime.MinValue;

        while(!_operationListQueue.IsCompleted)
        {
            // The 100 ms timeout lets the loop recheck IsCompleted while the queue is idle,
            // instead of blocking forever.
            if (_operationListQueue.TryTake(out var fileOperation, millisecondsTimeout: 100))
            {
                if(currentNumberOfOperations == 0)
                {
                    // The window opens at the first operation counted after a reset.
                    firstOperation = DateTime.Now;  
                }

                // An operation arriving after the window has expired resets the count and is not
                // itself counted, so the next operation opens a new window.
                if(DateTime.Now.Subtract(firstOperation).TotalSeconds > _seconds)
                {
                    currentNumberOfOperations = 0;
                    continue;
                }
                else
                {
                    currentNumberOfOperations++;
                    // With a limit of 3 operations in 10 seconds, operations at 0, 1 and 2 seconds
                    // reach a count of 3 with 2 elapsed seconds, which ends the loop.
                    if (currentNumberOfOperations >= _numberOfFileOperations)
                    {
                        if(DateTime.Now.Subtract(firstOperation).TotalSeconds <= _seconds)
                        {
                            break;
                        }

                        currentNumberOfOperations = 0;
                    }
                }
            }
        }

        // Runs on the background task's thread, and only once, because the loop does not restart.
        ExceedsAllowedFileOperationNumber?.Invoke();
    }
}

public class VirtualDriveCallbackWatcherFactory
{
    public static IVirtualDriveCallbackWatcher Create(int numberOfFileOperations, int seconds)
    {
        // Negative values are not caught here and produce the enabled watcher.
        if (numberOfFileOperations == 0 || seconds == 0)
        {
            return new VirtualDriveCallbackWatcherDisabled();
        }

        return new VirtualDriveCallbackWatcherEnabled(numberOfFileOperations, seconds);
    }
}

public class FileOperation
{
    public string FileName { get; set; }
    public Callback Callback { get; set; }

    private FileOperation(string fileName, Callback callback)
    {
        FileName = fileName;
        Callback = callback;
    }

    public static FileOperation Create(string fileName, Callback callback)
    {
        return new FileOperation(fileName, callback);
    }
}
