/*
 * Operation-rate watcher that moves counting off the caller's thread. OperationExecuted only
 * queues a FileOperation, and a background task started in the constructor drains the queue. It
 * feeds each operation to two processors, one for deletes and one for size changes, and both share
 * the same limit and window. The loop ends when one processor reports its limit, or when Stop has
 * completed the queue and it has drained. In either case the exceeded callback then runs once on
 * the background task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDriveCallbacks;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveCallbackWatcherFeature;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.ExceedsAllowedFileOperationsFeature
{
    public class ExceedsAllowedFileOperationsEnabled: IExceedsAllowedFileOperations
    {
        private List<FileOperationProcessor> _fileProcessorList;
        private BlockingCollection<FileOperation> _operationListQueue;
        private Action _exceedsAllowedFileOperations;
        private Task _runner;

        public ExceedsAllowedFileOperationsEnabled(ExceedsAllowedFileOperationsParameters parameters, Action exceedsAllowedFileOperations)
        {
            _fileProcessorList = new List<FileOperationProcessor>();
            // Each processor's predicate matches a single callback kind, so any one operation is
            // counted by at most one processor.
            _fileProcessorList.Add(new FileOperationProcessor(parameters.NumberOfFileOperations, parameters.NumberOfSeconds, fo => fo.Callback == Callback.CBDeleteFile));
            _fileProcessorList.Add(new FileOperationProcessor(parameters.NumberOfFileOperations, parameters.NumberOfSeconds, fo => fo.Callback == Callback.CBSetFileSize));
            _exceedsAllowedFileOperations = exceedsAllowedFileOperations;
            _operationListQueue = new BlockingCollection<FileOperation>();
            _runner = Task.Run(ProcessFileOperation);
        }


        public void OperationExecuted(string filePath, Callback callback)
        {
            _operationListQueue.Add(FileOperation.Create(filePath, callback));
        }

        public void Stop()
        {
            _operationListQueue.CompleteAdding();
        }

        private void ProcessFileOperation()
        {
            while (!_operationListQueue.IsCompleted)
            {
                // The 100 ms timeout makes the loop re-check IsCompleted regularly, so it can exit
                // after Stop even when no more items arrive.
                if (_operationListQueue.TryTake(out FileOperation fileOperation, 100))
                {
                    // Any stops at the first processor that returns true, and the break ends
                    // processing; operations queued after that are never taken.
                    if (_fileProcessorList
                        .Any(fileOperationProcessor => fileOperationProcessor.Process(fileOperation)))
                    {
                        break;
                    }
                }
            }

            // This line is reached on both exits, so a normal Stop after draining also invokes the
            // callback when one was given.
            _exceedsAllowedFileOperations?.Invoke();
        }
    }
}
