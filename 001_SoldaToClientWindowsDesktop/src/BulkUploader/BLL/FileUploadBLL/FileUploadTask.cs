/*
 * Uploads one local file to a server in chunks on a background task, reporting progress and a
 * final outcome through events. Execute validates the upload rules and resolves any name conflict.
 * It then builds a WriteFile writer and sends the chunks one after another through UploadChunk,
 * and finally sets the server file's timestamps. Each exception is mapped to a
 * FileUploadTaskFinishedEventArgs that says whether a retry is allowed. When no retry follows,
 * every resource is disposed and this object cannot run again. Cancel either cancels a running
 * upload's token or reports a cancellation for one that has not started.
 */
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL.Enums;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL.EventArgs;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadRulesBLL;
using System;
using System.Threading;
using System.Threading.Tasks;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL.Exceptions;
using System.IO;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL
{
    public class FileUploadTask
    {
        /// <summary>
        /// Disposed and set to null by Execute's cleanup when no retry follows; after that
        /// FileUploadTaskModel returns null and Execute cannot run again.
        /// </summary>
        FileUploadTaskModel _fileUploadTaskParameters;
        Task _uploadTask;
        private WriteFile _writeFile;
        FileUploadRuleController _fileUploadRuleController;
        CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Each successful UploadChunk releases one slot and the loop in Execute takes it back, so
        /// between chunks the count returns to its initial value; the maximum of initial plus one
        /// leaves room for exactly that one release.
        /// </summary>
        Semaphore _uploadSemaphore;
        /// <summary>
        /// Set by Execute and never cleared here, so a finished task still counts as started until
        /// the controller removes it.
        /// </summary>
        bool _isStarted = false;
        int _totalUploadTries = 0;
        /// <summary>
        /// Reused for every chunk and reallocated only when the requested count changes, as for a
        /// shorter final chunk; sharing one buffer works because Execute waits for each chunk
        /// before starting the next.
        /// </summary>
        private byte[] _uploadBuffer = new byte[0];

        public FileUploadTaskModel FileUploadTaskModel
        {
            get
            {
                return _fileUploadTaskParameters;
            }
        }

        /// <summary>
        /// Raised on the background thread with a whole percentage after each chunk except the
        /// final one.
        /// </summary>
        public event Action<int> ProgressChanged;

        /// <summary>
        /// Event triggered when the file upload process is complete.
        /// </summary>
        public event EventHandler<FileUploadTaskFinishedEventArgs> UploadFinished;
        /// <summary>
        /// Suppressed when RaiseUploadFinishedEvent is false, which CancelAllUploadTasks sets
        /// before cancelling.
        /// </summary>
        void OnUploadFinished(FileUploadTaskFinishedEventArgs fileUploadTaskFinishedEventArgs)
        {
            if (RaiseUploadFinishedEvent == true)
                UploadFinished?.Invoke(this, fileUploadTaskFinishedEventArgs);
        }

        public bool IsStarted
        {
            get
            {
                return _isStarted;
            }
        }

        /// <summary>
        /// Counts every Execute call, retries included.
        /// </summary>
        public int TotalUploadTries
        {
            get
            {
                return _totalUploadTries;
            }
        }

        bool _raiseUploadFinishedEvent = true;
        /// <summary>
        /// Flag to indicate if we should raise the upload finished event or not.
        /// </summary>
        public bool RaiseUploadFinishedEvent
        {
            get
            {
                return _raiseUploadFinishedEvent;
            }
            set
            {
                _raiseUploadFinishedEvent = value;
            }
        }

        public FileUploadTask(FileUploadTaskModel fileUploadTaskModel)
        {
            _fileUploadTaskParameters = fileUploadTaskModel;

            // Initial count is 1 for a file that fits in one buffer, otherwise
            // NumberOfDownloadThreads.
            if (_fileUploadTaskParameters.FileUploadModel.FileSize < _fileUploadTaskParameters.FileUploadModel.UploadBufferSize)
            {
                _uploadSemaphore = new Semaphore(1, 2);
            }
            else
            {
                _uploadSemaphore = new Semaphore(_fileUploadTaskParameters.FileUploadModel.NumberOfDownloadThreads, _fileUploadTaskParameters.FileUploadModel.NumberOfDownloadThreads + 1);
            }
            _fileUploadRuleController = new FileUploadRuleController(fileUploadTaskModel.ServerConfiguration, fileUploadTaskModel.FileUploadModel);
        }

        /// <summary>
        /// Reads count bytes at startIndex from a fresh read-only stream and sends them through
        /// _writeFile, which Execute must have created first.
        /// </summary>
        WriteFileResult UploadChunk(long startIndex, int count)
        {
            var apiResult = new WriteFileResult();

            using (FileStream fileStream = new FileStream(_fileUploadTaskParameters.FileUploadModel.LocalFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // A 10-byte file with a 4-byte buffer sends 4, 4, then 2 bytes, so the buffer is
                // replaced once, for the final chunk.
                if (_uploadBuffer.Length != count)
                    _uploadBuffer = new byte[count];

                fileStream.Seek(startIndex, SeekOrigin.Begin);
                fileStream.Read(_uploadBuffer, 0, count);
                apiResult = _writeFile.Execute(startIndex, count, _uploadBuffer);
                // A failed write returns before Release, and Execute throws before its WaitOne, so
                // the semaphore count stays balanced.
                if (!apiResult.Success)
                    return apiResult;
            }
            _uploadSemaphore.Release();
            return apiResult;
        }

        /// <summary>
        /// Execute the upload
        /// </summary>
        public async void Execute()
        {
            // Set synchronously before the first await, so StartNextUpload sees the working count
            // rise as soon as Execute returns; being async void, Execute reports its outcome only
            // through UploadFinished.
            _isStarted = true;
            _totalUploadTries++;

            // A new source on each call gives a retried upload a fresh, uncancelled token.
            _cancellationTokenSource = new CancellationTokenSource();
            CancellationToken token;
            token = _cancellationTokenSource.Token;

            _uploadTask = Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();

                // Validate upload rules
                _fileUploadRuleController.ValidateUploadRules();

                // If the resolver does not return true, nothing is written, _writeFile stays null
                // and the upload is reported with the default Success result.
                if (_fileUploadTaskParameters.FileConflictResolver.ResolveConflict(_fileUploadTaskParameters.FileUploadModel) == true)
                {

                    // For SMB without a custom login provider, the server file's length is set to
                    // the local size before any chunk is written.
                    if (_fileUploadTaskParameters.ServerConfiguration.ProviderType == "SMB" && !_fileUploadTaskParameters.ServerConfiguration.UseCustomLoginProvider)
                    {
                        _fileUploadTaskParameters.FileUploadApi.SetFileLength(_fileUploadTaskParameters.FileUploadModel.ServerFilePath, _fileUploadTaskParameters.FileUploadModel.FileSize);
                    }

                    _writeFile = new WriteFile(_fileUploadTaskParameters.FileUploadApi.ServerName,
                   _fileUploadTaskParameters.FileUploadApi.SessionId,
                   _fileUploadTaskParameters.FileUploadModel.ServerFilePath,
                   _fileUploadTaskParameters.ServerConfiguration.ProviderType,
                   _fileUploadTaskParameters.ServerConfiguration.CanUploadDirectly,
                   _fileUploadTaskParameters.FileUploadModel.FileSize,
                   _fileUploadTaskParameters.FileUploadModel.LastWriteTimeUTC,
                   _fileUploadTaskParameters.ServerConfiguration.ApiWriteFile5Enabled);


                    // A zero-byte file creates the writer but sends no chunk and sets no
                    // timestamps.
                    if (_fileUploadTaskParameters.FileUploadModel.FileSize > 0)
                    {

                        // Check if the task has any pending cancellation requests.
                        // The token might be cancelled before the file transfer starts.
                        token.ThrowIfCancellationRequested();

                        var uploadBufferSize = _fileUploadTaskParameters.FileUploadModel.UploadBufferSize;
                        long index = 0;
                        while (true)
                        {
                            // Cancellation is only checked between chunks; a chunk already being
                            // sent runs to completion.
                            token.ThrowIfCancellationRequested();

                            // With FileSize 10 and buffer 4, index 8 gives 12 >= 10, so 2 bytes
                            // are excess and the final chunk is 2; with FileSize 8, index 4 gives
                            // exactly 8 and a full final chunk of 4.
                            if (index + uploadBufferSize >= _fileUploadTaskParameters.FileUploadModel.FileSize)
                            {
                                int finalBufferExceedingBytes = (int)((index + uploadBufferSize) - _fileUploadTaskParameters.FileUploadModel.FileSize);
                                int finalBuffer = uploadBufferSize - finalBufferExceedingBytes;
                                Task<WriteFileResult> uploadFinalChunkTask = Task.Run(() => UploadChunk(index, finalBuffer));
                                // Wait, like Result below, wraps any exception thrown inside
                                // UploadChunk in an AggregateException, which is what the
                                // AggregateException handler catches.
                                uploadFinalChunkTask.Wait();
                                if (!uploadFinalChunkTask.Result.Success)
                                {
                                    FileUploadTaskException.ThrowException(uploadFinalChunkTask.Result.Message);
                                }
                                uploadFinalChunkTask.Dispose();
                                // Takes back the slot the final chunk released, so a retry of this
                                // task does not release past the semaphore's maximum.
                                _uploadSemaphore.WaitOne();
                                break;
                            }

                            // Copies index so the lambda does not see the increment made after it.
                            var tempIndex = index;
                            Task<WriteFileResult> uploadChunkTask = Task.Run(() =>
                                UploadChunk(tempIndex, _fileUploadTaskParameters.FileUploadModel.UploadBufferSize));

                            // Reading Result blocks until the chunk finishes, so chunks are sent
                            // strictly one at a time.
                            if (!uploadChunkTask.Result.Success)
                            {
                                FileUploadTaskException.ThrowException(uploadChunkTask.Result.Message);
                            }
                            uploadChunkTask.Dispose();

                            _uploadSemaphore.WaitOne();

                            index += uploadBufferSize;

                            // With FileSize 10 and buffer 4, the first two chunks report 40 and
                            // 80.
                            double percentage = 100 * index / _fileUploadTaskParameters.FileUploadModel.FileSize;

                            ProgressChanged?.Invoke((int)percentage);
                        }

                        // Timestamps are applied only after every chunk has been written.
                        _fileUploadTaskParameters.FileUploadApi.SetFileDateTimeStamp(_fileUploadTaskParameters.FileUploadModel.ServerFilePath, _fileUploadTaskParameters.FileUploadModel.CreationTimeUTC, _fileUploadTaskParameters.FileUploadModel.LastAccessTimeUTC, _fileUploadTaskParameters.FileUploadModel.LastWriteTimeUTC);
                    }
                }
            });

            // These defaults stand when the body finishes without throwing, including when the
            // conflict resolver declines.
            FileUploadTaskFinishedEventArgs eventArgs = new FileUploadTaskFinishedEventArgs()
            {
                ErrorMessage = string.Empty,
                FileUploadModel = _fileUploadTaskParameters.FileUploadModel,
                FileUploadTaskResult = FileUploadTaskResult.Success,
                TryReupload = false
            };

            try
            {
                // Awaiting rethrows the body's exception itself rather than wrapping it, so the
                // specific handlers below can match it.
                await _uploadTask;
            }
            catch (FileUploadRuleException e)
            {
                eventArgs.TryReupload = false;
                eventArgs.ErrorMessage = e.Message;
                eventArgs.FileUploadTaskResult = FileUploadTaskResult.Error;
            }
            catch (FileUploadTaskException exc)
            {
                // GeneralException allows a retry, None and ProviderIsUnauthorized stop this
                // upload and ask for all uploads to stop, and FileSkipped reports Skipped with no
                // retry.
                if (exc.ExceptionType == FileUploadTaskExceptionEnum.GeneralException)
                {
                    eventArgs.TryReupload = true;
                    eventArgs.ErrorMessage = exc.Message;
                    eventArgs.FileUploadTaskResult = FileUploadTaskResult.Error;
                }
                else if (exc.ExceptionType == FileUploadTaskExceptionEnum.None || exc.ExceptionType == FileUploadTaskExceptionEnum.ProviderIsUnauthorized)
                {
                    eventArgs.TryReupload = false;
                    eventArgs.CancelAllUploads = true;
                    eventArgs.ErrorMessage = exc.Message;
                    eventArgs.FileUploadTaskResult = FileUploadTaskResult.Error;

                }
                else if (exc.ExceptionType == FileUploadTaskExceptionEnum.FileSkipped)
                {
                    eventArgs.FileUploadTaskResult = FileUploadTaskResult.Skipped;
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled upload is removed from the server so that a partially written file
                // is not left behind. A cancel before the writing began leaves the server's file
                // alone (with skip or keep both it is not this upload's).
                if (_writeFile != null)
                    _fileUploadTaskParameters.FileUploadApi.DeleteFile(_fileUploadTaskParameters.FileUploadModel.ServerFilePath);
                eventArgs.TryReupload = false;
                eventArgs.ErrorMessage = string.Empty;
                eventArgs.FileUploadTaskResult = FileUploadTaskResult.Canceled;
            }
            catch (AggregateException aggregateException)
            {
                eventArgs.TryReupload = true;
                eventArgs.ErrorMessage = aggregateException.InnerException.Message;
                eventArgs.FileUploadTaskResult = FileUploadTaskResult.Error;
            }
            catch (System.Exception exception)
            {
                eventArgs.TryReupload = true;
                eventArgs.ErrorMessage = exception.Message;
                eventArgs.FileUploadTaskResult = FileUploadTaskResult.Error;
            }
            finally
            {
                // On a retry the parameters, controller, writer and semaphore are kept so Execute
                // can run again; otherwise everything is released and the task is finished for
                // good.
                if (eventArgs.TryReupload == false)
                {

                    // Cleanup everything to avoid handle leaks
                    if (_fileUploadTaskParameters != null)
                    {
                        _fileUploadTaskParameters.Dispose();
                    }
                    _fileUploadTaskParameters = null;

                    if (_fileUploadRuleController != null)
                    {
                        _fileUploadRuleController.Dispose();
                        _fileUploadRuleController = null;
                    }

                    if (_cancellationTokenSource != null)
                    {
                        _cancellationTokenSource.Dispose();
                    }
                    if (_fileUploadTaskParameters != null)
                    {
                        _fileUploadTaskParameters = null;
                    }
                    if (_writeFile != null)
                    {
                        _writeFile.Dispose();
                    }
                    if (_uploadTask != null)
                    {
                        _uploadTask.Dispose();
                    }
                    if (_uploadBuffer != null)
                    {
                        _uploadBuffer = null;
                    }
                }

                // Raised for every outcome, after cleanup, subject to RaiseUploadFinishedEvent.
                OnUploadFinished(eventArgs);
            }
        }

        /// <summary>
        /// Cancel the file uploaded
        /// </summary>
        public void Cancel()
        {
            // Any exception raised while cancelling is swallowed, so Cancel never throws to its
            // caller.
            try
            {
                lock (cancelLock)
                {
                    if (IsStarted == true)
                    {
                        // A running upload is only signalled here; Execute's
                        // OperationCanceledException handler deletes the server file and reports
                        // Canceled.
                        if (!_cancellationTokenSource.IsCancellationRequested)
                            _cancellationTokenSource.Cancel();
                    }
                    else
                    {
                        // A task that has not started has no token, so the cancellation is
                        // reported directly without disposing anything.
                        FileUploadTaskFinishedEventArgs eventArgs = new FileUploadTaskFinishedEventArgs()
                        {
                            ErrorMessage = string.Empty,
                            FileUploadModel = _fileUploadTaskParameters.FileUploadModel,
                            FileUploadTaskResult = FileUploadTaskResult.Canceled
                        };

                        OnUploadFinished(eventArgs);
                    }
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Static, so Cancel calls on all FileUploadTask instances are serialized against each
        /// other.
        /// </summary>
        private static object cancelLock = new object();
    }
}
