/*
 * Counts modifications of existing files inside a time window and latches into an exceeded state
 * when the limit is passed. Files whose context marks them as new are skipped, so creating a file
 * never counts toward the limit. The latch is never cleared, so once it is set every later call on
 * an existing file invokes the callback.
 */
using System;
using AlviZa.VirtualDriveBLL.Contexts;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.CallbackController
{
    internal class ModifyFileQuotaExceededActivated : IDeleteFileQuotaExceeded
    {
        private readonly FileOperationParameters _modifyFileQuotaExceededParameters;
        private bool _modifyFileQuotaExceeded;
        private int _currentNumberOfFileOperations;
        private DateTime _dateTime = DateTime.MinValue;

        public ModifyFileQuotaExceededActivated(FileOperationParameters fileOperationParameters)
        {
            _modifyFileQuotaExceededParameters = fileOperationParameters;
        }
        public void Process(FileContext fileContext, Action onDeleteFileQuotaExceeded)
        {
            // New files return before the latch check, so they still pass through even after the
            // quota has been exceeded.
            if (fileContext.IsNewFile)
            {
                return;
            }

            // when MFQE is set then each additional modified file operation will be refused
            if (_modifyFileQuotaExceeded)
            {
                onDeleteFileQuotaExceeded();
                return;
            }

            if (_currentNumberOfFileOperations == 0)
            {
                _dateTime = DateTime.Now;
            }

            // Once the window has run out, the counter resets and this call goes uncounted; the
            // following call opens a new window.
            if (DateTime.Now.Subtract(_dateTime).TotalSeconds > _modifyFileQuotaExceededParameters.NumberOfSeconds)
            {
                _currentNumberOfFileOperations =  0;
                return;
            }

            // Checking before incrementing means the callback fires on the call after the limit.
            // With a limit of 2 operations in 5 seconds, the third modification within 5 seconds
            // sets the latch.
            if (_currentNumberOfFileOperations >= _modifyFileQuotaExceededParameters.NumberOfAllowedFileOperations)
            {
                if (DateTime.Now.Subtract(_dateTime).TotalSeconds <= _modifyFileQuotaExceededParameters.NumberOfSeconds)
                {
                    _modifyFileQuotaExceeded = true;
                    onDeleteFileQuotaExceeded();
                    return;
                }

                _currentNumberOfFileOperations = 0;
            }

            _currentNumberOfFileOperations++;
        }
    }
}
