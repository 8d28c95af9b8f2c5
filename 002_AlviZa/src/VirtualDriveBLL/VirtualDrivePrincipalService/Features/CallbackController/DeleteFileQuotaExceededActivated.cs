/*
 * Counts file operations inside a time window and latches into an exceeded state when the limit is
 * passed within that window. The window opens at the first counted operation. Once latched, the
 * instance stays latched, because nothing resets the flag, and every later call invokes the
 * callback.
 */
using System;
using AlviZa.VirtualDriveBLL.Contexts;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.CallbackController
{
    public class DeleteFileQuotaExceededActivated : IDeleteFileQuotaExceeded
    {
        private readonly FileOperationParameters _deleteFileQuotaExceededParameters;
        private bool _deleteFileQuotaExceeded;
        private int _currentNumberOfFileOperations;
        private DateTime _dateTime = DateTime.MinValue;

        public DeleteFileQuotaExceededActivated(FileOperationParameters deleteFileQuotaExceededParameters)
        {
            _deleteFileQuotaExceededParameters = deleteFileQuotaExceededParameters;
        }
        public void Process(FileContext fileContext, Action onDeleteFileQuotaExceeded)
        {
            // when DFQE is set then each additional file operation will be refused
            if (_deleteFileQuotaExceeded)
            {
                onDeleteFileQuotaExceeded();
                return;
            }

            // A count of zero means no window is open, so this call opens a new one at the current
            // time.
            if (_currentNumberOfFileOperations == 0)
            {
                _dateTime = DateTime.Now;
            }

            // If more than NumberOfSeconds have passed since the window opened, the counter drops
            // to zero and this call is not counted; the next call then opens a fresh window.
            if (DateTime.Now.Subtract(_dateTime).TotalSeconds > _deleteFileQuotaExceededParameters.NumberOfSeconds)
            {
                _currentNumberOfFileOperations =  0;
                return;
            }

            // The limit is checked before incrementing. With a limit of 3 operations in 10
            // seconds, calls at 0, 1 and 2 seconds bring the count to 3, and a fourth call at 3
            // seconds sets the latch and invokes the callback.
            if (_currentNumberOfFileOperations >= _deleteFileQuotaExceededParameters.NumberOfAllowedFileOperations)
            {
                if (DateTime.Now.Subtract(_dateTime).TotalSeconds <= _deleteFileQuotaExceededParameters.NumberOfSeconds)
                {
                    _deleteFileQuotaExceeded = true;
                    onDeleteFileQuotaExceeded();
                    return;
                }

                _currentNumberOfFileOperations = 0;
            }

            _currentNumberOfFileOperations++;
        }
    }
}
