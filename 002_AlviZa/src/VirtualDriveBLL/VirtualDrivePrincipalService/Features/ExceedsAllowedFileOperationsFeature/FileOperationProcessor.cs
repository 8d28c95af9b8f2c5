/*
 * Sliding-count checker for one kind of file operation. Operations that fail the predicate are
 * ignored. A matching operation opens a window if none is open, is counted, and makes Process
 * return true when the count reaches the limit within the window. The count and window start live
 * in this instance and persist across calls.
 */
using System;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveCallbackWatcherFeature;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.ExceedsAllowedFileOperationsFeature
{
    class FileOperationProcessor
    {
        private int _currentNumberOfFileOperations;
        private readonly int _numberOfFileOperations;
        private readonly int _seconds;
        private readonly Func<FileOperation, bool> _predicate;
        private DateTime _dateTime = DateTime.MinValue;

        public FileOperationProcessor(int numberOfFileOperations, int seconds, Func<FileOperation, bool> predicate)
        {
            _numberOfFileOperations = numberOfFileOperations;
            _seconds = seconds;
            _predicate = predicate;
        }

        public bool Process(FileOperation fileOperation)
        {
            if (_predicate(fileOperation))
            {
                if (_currentNumberOfFileOperations == 0)
                {
                    _dateTime = DateTime.Now;
                }

                // An expired window resets the count, and the triggering operation is not counted;
                // the next matching operation opens a new window.
                if (DateTime.Now.Subtract(_dateTime).TotalSeconds > _seconds)
                {
                    _currentNumberOfFileOperations = 0;
                    return false;
                }

                _currentNumberOfFileOperations++;
                // Incrementing before the check means the limit itself triggers. With a limit of 3
                // in 10 seconds, matching operations at 0, 2 and 4 seconds return false, false,
                // true.
                if (_currentNumberOfFileOperations >= _numberOfFileOperations)
                {
                    if (DateTime.Now.Subtract(_dateTime).TotalSeconds <= _seconds)
                    {
                        return true;
                    }

                    _currentNumberOfFileOperations = 0;
                    return false;
                }

                return false;
            }

            return false;
        }
    }
}
