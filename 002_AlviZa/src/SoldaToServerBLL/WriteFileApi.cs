/*
 * Uploads a local file's data to the server over HTTP, using one of three write routines chosen
 * once from the server configuration and version. The chunked routine, reached through
 * WriteFileDelegate, is called once per buffer. The first data call asks the server for a file id,
 * and each data call splits its buffer into segments posted in offset order. A call with position
 * 0 and zero bytes asks the server to finish the file, optionally with a SHA-1 checksum and status
 * polling. Calls for the same local path share a cancellation source kept in a locked dictionary,
 * and share the model's counters, progress dialog and stopwatch; failures are reported through the
 * event dispatcher.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using AlviZa.FileTransferBLL.UploadBLL;
using AlviZa.HttpClientBLL.RequestTypes;
using AlviZa.HttpClientBLL.Types;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.HttpClientBLL.Exceptions;
using AlviZa.LogServiceBLL;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;
using AlviZa.WindowsApi;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS.Shell;
using Newtonsoft.Json;
using AlviZa.Common;

namespace  AlviZa.SoldaToServerBLL
{
    /// <summary>
    /// Instances come only from Create. The routine behind WriteFileDelegate is fixed in the
    /// constructor, but the chunked routine reads the checksum flag again on every call.
    /// </summary>
    public class WriteFileApi
    {
        private readonly SoldaToServer _raltezaServer;
        private readonly VirtualDriveEventDispatcher _virtualDriveEventDispatcher;
        /// <summary>
        /// Arguments are the upload model, the data buffer, the file position of its first byte and
        /// the number of bytes. In the chunked routine, position 0 with 0 bytes is the end-of-file
        /// signal.
        /// </summary>
        public Action<FileUploadModel, byte[], long, int> WriteFileDelegate { get; }

        /// <summary>
        /// 256 KB buffer for the FileStream that feeds the SHA-1 hash.
        /// </summary>
        private static readonly int ShaStreamBufferSize = 1024 * 256;
        private readonly string _errorMessage = "Your file was not successfully saved to the server.";
        private readonly string _errorMessage2 = "\nPlease retry, or save the file to your local desktop.\nIf this error continues to occur, please contact your system administrator.";
        /// <summary>
        /// WriteFileSupport compares the returned error text against this string to choose the
        /// shorter notification, which leaves out the retry advice in _errorMessage2.
        /// </summary>
        private readonly string _timeoutErrorMessage = "\nThe upload took too long to complete - increasing the request timeout setting should help.";

        /// <summary>
        /// Maps a local file path to the token source used by the call currently running for that
        /// path. Access is only inside lock on this dictionary. Each entry is removed by the call
        /// that created it, unless a later call has already replaced it.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> _currentTasks = new Dictionary<string, CancellationTokenSource>();

        /// <summary>
        /// ApiWriteFile5 takes precedence over the version check. The int byte count is widened to
        /// long when passed to WriteFileSupport.
        /// </summary>
        private WriteFileApi(SoldaToServer raltezaServer, VirtualDriveEventDispatcher virtualDriveEventDispatcher)
        {
            _raltezaServer = raltezaServer;
            _virtualDriveEventDispatcher = virtualDriveEventDispatcher;

            if (_raltezaServer.ServerConfig.ApiWriteFile5)
            {
                // The lambda reads ValidateChecksumBeforeSave each time it runs, so a change to
                // that setting applies from the next call on.
                WriteFileDelegate = (model, data, position, bytesToWrite) =>
                {
                    WriteFileSupport(model, data, position, bytesToWrite, _raltezaServer.ServerConfig.ValidateChecksumBeforeSave);
                };
                return;
            }

            // Servers that pass SupportsWriteFileWithLockSupport get the WriteFile3 request, which
            // keeps the file locked between writes.
            if (SupportsWriteFileWithLockSupport(raltezaServer.ServerVersion))
            {
                WriteFileDelegate = WriteFileWithLockSupport;
                return;
            }

            // Older servers get the WriteFile2 request, which carries no lock or file-info flags.
            WriteFileDelegate = WriteFileWithoutLockSupport;
        }

        /// <summary>
        /// Times one synchronous POST of a 200 KB pooled buffer to BulkUpload and returns MB per
        /// second. For example, a 0.5 s post gives 0.1953125 / 0.5 ≈ 0.39.
        /// </summary>
        public double GetUploadSpeed()
        {
            using (var formData = new MultipartFormDataContent())
            {
                const int fileSizeKb = 200;
                const int bufferSize = fileSizeKb * 1024;
                const double factor = fileSizeKb / 1024.0;
                var buffer = ArrayPool<byte>.Shared.Rent(bufferSize);
                using (var fileContent = new ByteArrayContent(buffer))
                {
                    fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");

                    formData.Add(fileContent, "file", ".");
                    formData.Add(new StringContent("fileId"), "0");
                    formData.Add(new StringContent("sessionID"), _raltezaServer.SessionId);
                    formData.Add(new StringContent("sharePath"), "0");
                    formData.Add(new StringContent("overwrite"), "false");

                    var request = Request.CreateRequest("v1", "file", "BulkUpload");
                    
                    Stopwatch timer = Stopwatch.StartNew();
                    // The response is disposed without reading its status, so the result reflects
                    // elapsed time only. The call blocks the calling thread.
                    _raltezaServer.Client.HttpClient.PostAsync(request.ToString(), formData).GetAwaiter().GetResult()?.Dispose();
                    timer.Stop();
                    // The rented buffer goes back to the pool only after the post has finished
                    // with the content that references it.
                    ArrayPool<byte>.Shared.Return(buffer);
                    
                    // The 0.1 s floor avoids dividing by zero and caps the result at about 1.95
                    // MB/s.
                    var elapsedSeconds = Math.Max(timer.Elapsed.TotalSeconds, 0.1);
                    var uploadSpeed = factor / elapsedSeconds; // 0.1953125 is 200K/1024K.
                    return uploadSpeed;
                }
            }
        }

        /// <summary>
        /// Sends the whole buffer to WriteFile3 at the given position in one blocking call;
        /// bytesToWrite appears only in the log. The model's ChunksUploading counter is raised for
        /// the length of the request. The finally block lowers it even when Post throws.
        /// </summary>
        private void WriteFileWithLockSupport(FileUploadModel model, byte[] data, long position, int bytesToWrite)
        {
            if (Log.IsDetailed())
            {
                Log.LogInformation($"WriteFileWithLockSupport, FileName: {model.ServerFilePath}, Position {position}, Bytes: {bytesToWrite}");
            }
          
            Interlocked.Add(ref model.ChunksUploading, 1);

            // Starts from an empty collection, which is filled and then serialized by ToUtf8String
            // into the request's query.
            var queryString = HttpUtility.ParseQueryString(String.Empty);
            queryString["sessionId"] = _raltezaServer.SessionId;
            queryString["path"] = model.ServerFilePath;
            queryString["startIndex"] = position.ToString();
            queryString["totalLength"] = model.FileLen.ToString();
            // The two flags ask the server to keep the file locked after this write and not to
            // return file information.
            queryString["unlockFileAfterWrite"] = "false";
            queryString["getFileInfo"] = "false";

            var headers = new Dictionary<string, string>()
            {
                { "Accept", "application/json" },
                { "Content-Type", ContentTypes.Lookup(model.LocalFilePath) }
            };

            try
            {
                _raltezaServer.Client.Post<VirtualFileSystemInfo>(Request.CreateRequest("v1", "file", "WriteFile3", queryString.ToUtf8String(), headers: headers), data);
            }
            finally
            {
                Interlocked.Add(ref model.ChunksUploading, -1);
            }
        }

        /// <summary>
        /// Same request as WriteFileWithLockSupport, sent to WriteFile2 without the unlock and
        /// file-info flags, with ChunksUploading raised around the post.
        /// </summary>
        private void WriteFileWithoutLockSupport(FileUploadModel model, byte[] data, long position, int bytesToWrite)
        {
            Interlocked.Add(ref model.ChunksUploading, 1);

            var queryString = HttpUtility.ParseQueryString(String.Empty);

            queryString["sessionId"] = _raltezaServer.SessionId;
            queryString["path"] = model.ServerFilePath;
            queryString["startIndex"] = position.ToString();
            queryString["totalLength"] = model.FileLen.ToString();

            var headers = new Dictionary<string, string>()
            {
                { "Accept", "application/json" },
                { "Content-Type", ContentTypes.Lookup(model.LocalFilePath) }
            };

            _raltezaServer.Client.Post<VirtualFileSystemInfo>(Request.CreateRequest("v1", "file", "WriteFile2", queryString.ToUtf8String(), headers: headers), data);

            Interlocked.Add(ref model.ChunksUploading, -1);
        }

        private bool SupportsWriteFileWithLockSupport(Version serverVersion)
        {
            return serverVersion >= new Version(5, 4, 1, 3);
        }

        public static WriteFileApi Create(SoldaToServer raltezaServer, VirtualDriveEventDispatcher virtualDriveEventDispatcher)
        {
            return new WriteFileApi(raltezaServer, virtualDriveEventDispatcher);
        }

        /// <summary>
        /// Handles one call for the chunked routine in order. It attaches a token source for the
        /// path, picks a write strategy, runs the async upload synchronously, reports a failure
        /// unless the user cancelled, and then releases its dictionary entry.
        /// </summary>
        private void WriteFileSupport(FileUploadModel model, byte[] data, long position, long bytesToWrite, bool calculateChecksum)
        {
            // The model is shared by all calls for one upload, so after one failure even the end
            // signal returns here and no end request is sent.
            if (model.FailureCount != 0)
            {
                return; // ignore additional chunks after there's already a failure.
            }

            CancellationTokenSource cancellationTokenSource = null;
            lock (_currentTasks)
            {
                // An end signal joins the source of a call still running for this path. A data
                // call instead cancels that source, aborting any request using it, and replaces it
                // with a new one.
                if (_currentTasks.ContainsKey(model.LocalFilePath) && _currentTasks.TryGetValue(model.LocalFilePath, out var tokenSource))
                {
                    if (position == 0 && bytesToWrite == 0)
                    {
                        cancellationTokenSource = tokenSource;
                    }
                    else
                    {
                        if (Log.IsDetailed())
                        {
                            Log.LogInformation($"WriteFileSupport, CancellationRequested, LocalFilePath: {model.LocalFilePath}, position {position}, count: {bytesToWrite}, storageApi: {model.IsStorageApi}, tid: {Thread.CurrentThread.ManagedThreadId}");
                        }
                        // With false, every registered callback runs even if one throws, and their
                        // exceptions are gathered afterwards.
                        tokenSource?.Cancel(false);
                        _currentTasks.Remove(model.LocalFilePath);
                    }
                }

                if (cancellationTokenSource == null)
                {
                    // No timeout is set; the source is cancelled only by explicit Cancel calls in
                    // this class.
                    cancellationTokenSource = new CancellationTokenSource(Timeout.InfiniteTimeSpan);
                    _currentTasks.Add(model.LocalFilePath, cancellationTokenSource);
                }
            }

            WriteStrategy writeStrategy;
            // Files flagged IsSMB that don't go through the storage API use Write_5. The rest use
            // Write_6a when the server supports async writes, otherwise Write_6.
            if (model.IsSMB && !model.IsStorageApi)
            {
                writeStrategy = new Write_5();
            }
            else
            {
                writeStrategy = _raltezaServer.SupportsAsyncWrite ? new Write_6a() : new Write_6();

                // onedrive isn't the only one with random ordered file access problems.
                if (!model.IsOneDriveOrSharePoint && !_raltezaServer.ServerConfig.IsCloudFlare)
                {
                    // Sequential-only mode stays at the strategy's setting for
                    // IsOneDriveOrSharePoint files and IsCloudFlare servers. The flag is also
                    // logged and checked for the chunk-size cap later on.
                    writeStrategy.SequentialWritesOnly = false; 
                }
            }

            // Blocks this thread until the upload work ends. A result of "true" means success;
            // anything else is error text.
            var error = WriteFileSupportInternalAsync(model, data, position, bytesToWrite, cancellationTokenSource, calculateChecksum, writeStrategy)
                .ConfigureAwait(false).GetAwaiter().GetResult();
            if (model.Cancelled)
            {
                Log.LogInformation($"WriteFileSupport, FileName: {model.DriveLetterPath}, cancelled by user");
            }
            else
            {
                // For the end signal the text is the server's end reply returned as is, so any
                // reply other than exactly "true" is shown to the user as an error.
                if (error != "true")
                {
                    var notifyMessage = error == _timeoutErrorMessage
                        ? $"{model.SimplifiedLocalFilePath}\n\n{_errorMessage}\n\n{error}"
                        : $"{model.SimplifiedLocalFilePath}\n\n{_errorMessage}\n{_errorMessage2}\n\n{error}";
                    _virtualDriveEventDispatcher.Invoke(this, VirtualDriveEventArgs.Create(notifyMessage, VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.WPFWindow));
                }
            }

            // Removes the entry only if it still holds this call's source. A later data call may
            // have put in its own, and removing that one would orphan it.
            lock (_currentTasks)
            {
                if (_currentTasks.TryGetValue(model.LocalFilePath, out var currentSource) && currentSource == cancellationTokenSource)
                {
                    _currentTasks.Remove(model.LocalFilePath);
                }
            }
        }

        /// <summary>
        /// Makes sure a progress dialog and a server file id exist. It handles the end signal, or
        /// else posts this call's data in segments, updates progress and throughput, and adjusts
        /// settings after a first failure. The finally block always returns data to the shared
        /// ArrayPool, so callers must pass a rented buffer and must not touch it after the call. It
        /// returns "true" when the model has no failures and no earlier return was taken.
        /// </summary>
        private async Task<string> WriteFileSupportInternalAsync(FileUploadModel model, byte[] data, long position, long count,
            CancellationTokenSource cancellationTokenSource, bool calculateChecksum, WriteStrategy writeStrategy)
        {
            // Holds how many segments this call added to model.ChunksUploading, so the finally
            // block subtracts exactly that many. It stays 0 on the returns that happen before
            // splitting.
            var chunksUploading = 0;
            // Set at most once, from -1 to the offset of the first segment whose failure text
            // looks like a timeout.
            long cancelledOffset = -1;
            var errorResponse = string.Empty;
            try
            {
                if (model.Cancelled || model.ProgressDialog?.HasUserCancelled() == true)
                {
                    return "Cancelled by user";
                }

                var title = $"Uploading {Path.GetFileName(model.DriveLetterPath)}";
                var fileInformation = $"To: {Path.GetDirectoryName(model.DriveLetterPath)}";
                // Only a data call creates the dialog, and only once per model. Later calls reuse
                // it, and the stopwatch started here measures throughput for the whole upload.
                if (count != 0 && model.ProgressDialog == null)
                {
                    model.UploadStartTime = DateTime.UtcNow;
                    model.ProgressDialog = (IProgressDialog)new ProgressDialog();
                    model.ProgressDialog.SetTitle(title);
                    model.ProgressDialog.SetLine(1, fileInformation, true, IntPtr.Zero);
                    model.ProgressDialog.StartProgressDialog(FileUploader.MainWindowHandle, null, PROGDLG.Modal, new IntPtr());
                    Progress.Update(model.ProgressDialog, model.BytesWritten, model.FileLen, 0);
                    model.StopWatch = Stopwatch.StartNew();
                }

                // The first call without a file id starts the upload, and later calls reuse the
                // id. An empty id ends this call with a "0 of N bytes" message, and the next call
                // tries the start request again.
                if (string.IsNullOrEmpty(model.FileId))
                {
                    model.FileId = await WriteFileStartAsync(model, writeStrategy);
                    if (string.IsNullOrEmpty(model.FileId))
                    {
                        return $@"{model.SimplifiedLocalFilePath}: 0 of {count} bytes saved";
                    }
                }

                // End signal: a failure counted by now skips the end request and gives an empty
                // result. The finally block then closes the dialog because position and count are
                // both 0.
                if (position == 0 && count == 0)
                {
                    var result = string.Empty;
                    if (model.FailureCount == 0)
                    {
                        result = await WriteFileEndAsync(model, calculateChecksum, writeStrategy, cancellationTokenSource);
                    }
                    return result;
                }

                // With IncludeOwaspHeaders, WriteFileAsync also adds a form-data disposition
                // header that carries the file name.
                var contentType = _raltezaServer.ServerConfig.IncludeOwaspHeaders
                                  ? "multipart/form-data"
                                  : ContentTypes.Lookup(model.LocalFilePath);
                long uploadBufferSize = _raltezaServer.ServerConfig.UploadBufferSize;
                // Uses the model's file length when known, otherwise this call's byte count, when
                // FileUploader.ChunkSize picks a chunk size.
                var length = model.FileLen > 0 ? model.FileLen : count;
                // The 0.01 MB/s floor keeps averageBytesPerSecond positive for the timeout
                // division below; at the floor it is 10485.76 bytes per second.
                double fileMB = Math.Max(FileUploader.UploadMBPerSecond.Value(), 0.01);
                var averageBytesPerSecond = 1024.0 * 1024.0 * fileMB;

                if (_raltezaServer.ServerConfig.OptimizeForPerformance)
                {
                    uploadBufferSize = FileUploader.ChunkSize(length);
                }

                // Caps both this call's chunk size and the stored config value at 2 MB, so later
                // calls start from the lower size too.
                if (_raltezaServer.ServerConfig.IsCloudFlare && !writeStrategy.SequentialWritesOnly)
                {
                    if (uploadBufferSize > 2 * 1024 * 1024)
                    {
                        uploadBufferSize = 2 * 1024 * 1024;
                    }

                    if (_raltezaServer.ServerConfig.UploadBufferSize > 2 * 1024 * 1024)
                    {
                        _raltezaServer.ServerConfig.UploadBufferSize = 2 * 1024 * 1024;
                    }
                }

                if (Log.IsDetailed())
                {
                    Log.LogInformation($"WriteFileSupport, FileName: {model.SimplifiedLocalFilePath}, position {position}, count: {count}, fileId: {model.FileId}, providerType: {model.ProviderType}, fileLen: {model.FileLen}, chunkFailures: {model.FailureCount}, storageApi: {model.IsStorageApi}, sequential: {writeStrategy.SequentialWritesOnly}, chunkSize: {uploadBufferSize}, tid: {Thread.CurrentThread.ManagedThreadId}");
                }

                // Splits data into pieces of at most uploadBufferSize bytes, with offsets relative
                // to data. For example, 5 MB with a 2 MB size gives pieces at offsets 0, 2 MB and
                // 4 MB of 2, 2 and 1 MB. The size must be positive, or writeBytesToWrite never
                // decreases.
                var segments = new List<ArraySegment<byte>>();
                long dataOffset = 0;
                var writeBytesToWrite = count;
                while (writeBytesToWrite > 0)
                {
                    var bytesToSend = Math.Min(writeBytesToWrite, uploadBufferSize);
                    segments.Add(new ArraySegment<byte>(data, (int)dataOffset, (int)bytesToSend));
                    writeBytesToWrite -= bytesToSend;
                    dataOffset += bytesToSend;
                }
                chunksUploading = segments.Count;
                // Raising the model counter keeps the watcher task below running until every
                // segment of this call has been counted down in the finally block.
                Interlocked.Add(ref model.ChunksUploading, chunksUploading);

                segments.Sort((a, b) => a.Offset.CompareTo(b.Offset));

                Task.Run(() => Progress.ShowToFront(model.ProgressDialog));

                // Watcher task that polls once a second for a user cancel in the dialog, and on
                // one marks the model and cancels the shared source. While the stopwatch runs, it
                // redraws the bar about every five seconds from an estimate of speed times elapsed
                // time. For example, 2 MB/s over 10 s shows 20 MB.
                Task.Run(() =>
                {
                    double lastElapsedSeconds = 0;
                    while (model.ChunksUploading > 0 && !model.Cancelled && model.ProgressDialog != null)
                    {
                        var sleepTime = 1000;
                        if (model.ProgressDialog.HasUserCancelled())
                        {
                            model.Cancelled = true;
                            // With true, the first exception thrown by a registered callback
                            // propagates right away instead of being gathered.
                            cancellationTokenSource.Cancel(true);
                        }
                        else
                        {
                            // this refreshes the windows progress bar by sending a fake update, otherwise it just times out to 0%.
                            double elapsedSeconds = model.StopWatch?.Elapsed.TotalSeconds ?? 0;
                            if (elapsedSeconds - lastElapsedSeconds > double.Epsilon)
                            {
                                sleepTime = 5000; // we dont need to update this often...
                                var bytesUploaded = (long)(FileUploader.UploadMBPerSecond.Value() *
                                                           (1024.0 * 1024) * elapsedSeconds);
                                Progress.Update(model.ProgressDialog, bytesUploaded, Math.Max(bytesUploaded, model.FileLen),
                                    elapsedSeconds);
                                lastElapsedSeconds = elapsedSeconds;
                            }
                        }
                        Thread.Sleep(sleepTime);
                    }
                });

                // Timeout in seconds is the largest of the expected transfer time, 15 and the
                // configured OperationTimeout. For example, 8 MB at 0.5 MB/s gives 16 s, and with
                // a configured 30 the result is 30.
                var operationTimeout = (int)Math.Max(Math.Max(count / averageBytesPerSecond, 15), _raltezaServer.ServerConfig.OperationTimeout);

                var chunksUploaded = 0;

                // Posts one segment, and counts it as written only when the server's reply parses
                // to exactly the segment's byte count. The outcome updates progress and speed on
                // success, or the shared failure count otherwise.
                async Task<string> WriteSegmentAsync(ArraySegment<byte> segment)
                {
                    long bytesWritten = 0;
                    var writeResult = await WriteFileAsync(model, segment, position, cancellationTokenSource, contentType, writeStrategy, TimeSpan.FromSeconds(operationTimeout));
                    if (!string.IsNullOrEmpty(writeResult))
                    {
                        long.TryParse(writeResult, out bytesWritten);
                    }

                    // a timed out chunk is sent once more as two halves.
                    if (!model.Cancelled && _raltezaServer.SupportsChunkUploadRetries && writeResult == "A task was canceled." && segment.Count > 1)
                    {
                        // Halves keep their offsets inside data, so the server positions stay
                        // absolute. For example, 5 bytes at offset 8 become 2 bytes at 8 and 3
                        // bytes at 10. The second half is sent only if the first succeeds.
                        var segmentMidPoint = segment.Count / 2;
                        var halves = new ArraySegment<byte>[]
                        {
                            new ArraySegment<byte>(segment.Array, segment.Offset, segmentMidPoint),
                            new ArraySegment<byte>(segment.Array, segment.Offset + segmentMidPoint, segment.Count - segmentMidPoint)
                        };

                        long halfBytesWritten = 0;
                        var halfResult = await WriteFileAsync(model, halves[0], position, cancellationTokenSource, contentType, writeStrategy, TimeSpan.FromSeconds(operationTimeout));
                        var success = !string.IsNullOrEmpty(halfResult) && long.TryParse(halfResult, out halfBytesWritten) && halfBytesWritten == halves[0].Count;
                        if (success)
                        {
                            halfResult = await WriteFileAsync(model, halves[1], position, cancellationTokenSource, contentType, writeStrategy, TimeSpan.FromSeconds(operationTimeout));
                            success = !string.IsNullOrEmpty(halfResult);
                        }

                        if (success && long.TryParse(halfResult, out halfBytesWritten) && halfBytesWritten == halves[1].Count)
                        {
                            bytesWritten = segment.Count;
                            writeResult = bytesWritten.ToString();
                        }
                    }

                    // Success adds the segment to the model's byte total and sets the shared speed
                    // from it. Integer division by 1 MB comes first, so 3.5 MB after 2 s gives 3 /
                    // 2 = 1.5 MB/s.
                    if (!model.Cancelled && bytesWritten == segment.Count)
                    {
                        Interlocked.Increment(ref chunksUploaded);
                        var bytesUploaded = Interlocked.Add(ref model.BytesWritten, segment.Count);
                        double elapsedSeconds = model.StopWatch?.Elapsed.TotalSeconds ?? 0;
                        if (elapsedSeconds > double.Epsilon)
                        {
                            FileUploader.UploadMBPerSecond.Set(model.BytesWritten / (1024 * 1024L) / elapsedSeconds);
                            Progress.Update(model.ProgressDialog, bytesUploaded, Math.Max(bytesUploaded, model.FileLen),
                                elapsedSeconds);
                            if (Log.IsDetailed())
                            {
                                Log.LogInformation($"WriteFileSupport, FileName: {model.DriveLetterPath}, Uploaded: {bytesUploaded}, uploadMBPerSecond: {FileUploader.UploadMBPerSecond.Value()}");
                            }
                        }
                    }
                    else if (Interlocked.Increment(ref model.FailureCount) == 1)    // only if it's the first failure.
                    {
                        if (_raltezaServer.ServerConfig.IsCloudFlare)
                        {
                            // Halves the chunk size for IsCloudFlare servers, but stores it only
                            // when it stays above 1 MB. For example, 4 MB is stored as 2 MB, while
                            // 2 MB is left unchanged.
                            long newSize = uploadBufferSize / 2;
                            if (newSize > 1024 * 1024)
                            {
                                _raltezaServer.ServerConfig.UploadBufferSize = (int)newSize;
                            }
                        }
                        else
                        {
                            // On other servers, timeouts are raised by half for later calls
                            // instead; for example, 20 s becomes 30 s.
                            _raltezaServer.ServerConfig.OperationTimeout = (int)(operationTimeout * 1.5);
                        }
                    }

                    return writeResult;
                }

                Stopwatch timer = Stopwatch.StartNew();
                // Segments are awaited one after another. The loop stops once the model is
                // cancelled or a failure has been counted.
                if (model.FailureCount == 0)
                {
                    foreach (var segment in segments)
                    {
                        if (model.Cancelled || model.FailureCount != 0)
                        {
                            break;
                        }

                        var writeResult = await WriteSegmentAsync(segment);
                        long bytesWritten = 0;
                        if (string.IsNullOrEmpty(writeResult) || !long.TryParse(writeResult, out bytesWritten) || bytesWritten != segment.Count)
                        {
                            // Cancelling the shared source aborts any other request using it, and
                            // makes later WriteFileAsync calls under it count a failure without
                            // sending.
                            cancellationTokenSource.Cancel();
                            if (writeResult.Contains("A task was canceled.") || writeResult.Contains("The client did not receive a timely response"))
                            {
                                Interlocked.CompareExchange(ref cancelledOffset, segment.Offset, -1);
                            }

                            var reason = model.Cancelled ? "cancelled by user" : "failed";
                            var logInformation = $"{writeStrategy.Write()} {reason}, FileName: {model.SimplifiedLocalFilePath}, sent bytes: {segment.Count}, response bytes: {bytesWritten}, offset: {segment.Offset}";
                            if (model.Cancelled)
                            {
                                Log.LogInformation(logInformation);
                            }
                            else
                            {
                                Log.LogError(logInformation);
                            }

                            timer.Stop();
                            // Returns at the first failed segment, naming its offset relative to
                            // this call's data.
                            return $"Data at offset {segment.Offset} not saved for file {model.SimplifiedLocalFilePath}";
                        }
                    }
                    timer.Stop();

                    // Set the MB per second to manage evolving network capacity.
                    if (!model.Cancelled && model.FailureCount == 0)
                    {
                        var seconds = timer.Elapsed.TotalSeconds;
                        if (seconds > 0)
                        {
                            FileUploader.UploadMBPerSecond.Set(count / (1024 * 1024L) / seconds);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var errorMessage = Log.ExceptionToString(ex);
                if (errorMessage.Contains("Session is expired!") || errorMessage.Contains("Access token has expired"))
                {
                    _virtualDriveEventDispatcher.Invoke(this, VirtualDriveEventArgs.Create("Session is expired!",
                        VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                    Task.Run(() =>
                    {
                        Thread.Sleep(1000);
                        _raltezaServer.VirtualDriveEvents.InvokeSessionIsExpired(null);
                    });
                    model.Cancelled = true;
                }
                Log.LogException(ex, "");
                return ex.InnerException?.Message ?? ex.Message ?? "";
            }
            finally
            {
                Interlocked.Add(ref model.ChunksUploading, -chunksUploading);
                ArrayPool<byte>.Shared.Return(data);
                // The dialog and stopwatch are closed only when the upload is cancelled, has
                // failed, or has just sent its end signal; otherwise they carry over to the next
                // chunk.
                if (model.Cancelled || model.FailureCount > 0 || (position == 0 && count == 0))
                {
                    model.ProgressDialog?.StopProgressDialog();
                    model.StopWatch?.Stop();
                    model.ProgressDialog = null;

                    if (model.Cancelled)
                    {
                        // cancel from client doesn't refresh the dir because it doesnt complete, in this case we need to
                        var directory = Path.GetDirectoryName(model.DriveLetterPath);
                        ShellFunctions.NotifyDirectoryChanged(directory);
                    }
                }
            }

            if (model.FailureCount == 0)
            {
                return "true";
            }

            return cancelledOffset >= 0 ? _timeoutErrorMessage : errorResponse;
        }

        /// <summary>
        /// Asks the server, through the strategy's start method, for a file id. It may send the
        /// local file's length and last-write time. Authentication failures that carry a URL raise
        /// the unauthorized event and are retried. Timeout-like failures return the text "A task
        /// was canceled." in place of an id, and other failures return null.
        /// </summary>
        private async Task<string> WriteFileStartAsync(FileUploadModel model, WriteStrategy writeStrategy)
        {
            string methodName = writeStrategy.Start();

            FileInfo fileInfo = null;
            if (writeStrategy.FileLengthAtStart && model.FileLen <= 0)
            {
                fileInfo = new FileInfo(model.LocalFilePath);
                model.FileLen = fileInfo.Length;   // from file since OS level saves don't give actual file size reliably.
            }

            DateTime fileLastWriteTimeUtc = default;
            // The local file is read only when the strategy wants the time, and the FileInfo from
            // the length step is reused.
            if (writeStrategy.LastWriteTimeAtStart)
            {
                if (fileInfo == null)
                {
                    fileInfo = new FileInfo(model.LocalFilePath);
                }
                fileLastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
            }

            if (Log.IsDetailed())
            {
                Log.LogInformation($"{methodName}, FileName: {model.SimplifiedLocalFilePath}" +
                    $"{(writeStrategy.FileLengthAtStart ? $", FileLength: {model.FileLen}" : string.Empty) }" +
                    $"{(writeStrategy.CreateTempFileFromOriginal ? $", CreateTempFileFromOriginal: {true}" : string.Empty) }" +
                    $"{(writeStrategy.OverwriteExistingFile ? $", OverwriteExistingFile: {true}" : string.Empty) }" +
                    $"{(writeStrategy.LastWriteTimeAtStart ? $", lastWriteTimeUtc: {fileLastWriteTimeUtc:o}" : string.Empty)}, " +
                    $"tid: {Thread.CurrentThread.ManagedThreadId}");
            }

            var queryString = HttpUtility.ParseQueryString(string.Empty);
            queryString["sessionId"] = _raltezaServer.SessionId;
            queryString["path"] = model.ServerFilePath;

            if (writeStrategy.FileLengthAtStart)
            {
                queryString["fileLength"] = model.FileLen.ToString();
            }
            if (writeStrategy.CreateTempFileFromOriginal)
            {
                queryString["createTempFileFromOriginalFile"] = true.ToString();
            }
            if (writeStrategy.OverwriteExistingFile)
            {
                queryString["overwriteExistingFile"] = $"{true}";
            }
            if (writeStrategy.LastWriteTimeAtStart)
            {
                // The "o" round-trip format writes the UTC time in ISO 8601 form, with fractional
                // seconds and a zone marker.
                queryString["lastWriteTimeUtc"] = string.Format("{0:o}", fileLastWriteTimeUtc);
            }

            string queryStringParams = queryString.ToUtf8String();
            string fileId = null;

            var headers = new Dictionary<string, string>() { { "Accept", "application/json" } };
            var fileStartRequest = Request.CreateRequest("v1", "file", methodName, queryStringParams, headers: headers);

            var retry = true;
            // Repeats only while each attempt fails with an authentication URL and the model is
            // still not cancelled.
            while (retry && !model.Cancelled)
            {
                retry = false;
                try
                {
                    fileId = await _raltezaServer.Client.GetAsync<string>(fileStartRequest);
                    // UploadStartTime is reset once the server has accepted the start.
                    model.UploadStartTime = DateTime.UtcNow;
                }
                catch (Exception e)
                {
                    var errorMessage = Log.ExceptionToString(e);
                    if (errorMessage.Contains("Session is expired!") || errorMessage.Contains("Access token has expired"))
                    {
                        _virtualDriveEventDispatcher.Invoke(this, VirtualDriveEventArgs.Create("Session is expired!",
                            VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                        Task.Run(() =>
                        {
                            Thread.Sleep(1000);
                            _raltezaServer.VirtualDriveEvents.InvokeSessionIsExpired(null);
                        });
                        // The dialog is stopped here, but the model keeps its reference, and the
                        // finally block in WriteFileSupportInternalAsync clears it.
                        model.ProgressDialog?.StopProgressDialog();
                        model.StopWatch?.Stop();
                        model.Cancelled = true;
                    }
                    else if (!model.Cancelled)
                    {
                        if (e is RaltezaHttpClientException authException && !string.IsNullOrEmpty(authException.AuthenticationUrl))
                        {
                            retry = true;
                            _raltezaServer.VirtualDriveEvents.InvokeProviderIsUnauthorized($"{authException.AuthenticationUrl}\n");
                            Log.LogWarning($"{methodName}, retrying, FileName: {model.SimplifiedLocalFilePath}, {errorMessage}");
                        }
                        else
                        {
                            var msg = Log.ExceptionToString(e);
                            // A 524 status or timeout-like exception text is reported to the
                            // caller as the text "A task was canceled."
                            if (fileStartRequest.StatusCode == 524 || msg.Contains("A task was canceled.") || msg.Contains("The client did not receive a timely response"))
                            {
                                fileId = "A task was canceled.";
                            }
                            Log.LogException(e, $"{methodName}, FileName: {model.SimplifiedLocalFilePath}");
                        }
                    }
                }
            }

            return fileId;
        }

        /// <summary>
        /// Posts one segment at absolute position plus segment offset, under the shared token and a
        /// per-request timeout. It returns the server's reply, which counts as success when it
        /// equals the byte count. It returns "0" when nothing is sent, and "A task was canceled."
        /// after a timeout-like failure.
        /// </summary>
        private async Task<string> WriteFileAsync(FileUploadModel model, ArraySegment<byte> segment, long position,
            CancellationTokenSource cancellationTokenSource, string contentType, WriteStrategy writeStrategy, TimeSpan operationTimeout)
        {
            string methodName = writeStrategy.Write();

            var writeResult = "0";
            var simplePath = Path.GetFileName(FileUploadModel.SimplifyPath(model.LocalFilePath));
            int tid = Thread.CurrentThread.ManagedThreadId;
            if (model.Cancelled || model.FailureCount != 0)
            {
                return writeResult;
            }

            // A cancelled source means another segment failed or the user cancelled. Counting a
            // failure here makes the caller's own increment land above 1, so the chunk-size or
            // timeout change is skipped for segments stopped this way.
            if (cancellationTokenSource.IsCancellationRequested)
            {
                Interlocked.Increment(ref model.FailureCount);
                Log.LogInformation($"{methodName}, CancellationRequested, FileName: {simplePath}, fileId: {model.FileId}, position: {position + segment.Offset}, tid: {tid}");
                return writeResult;
            }

            if (Log.IsDetailed())
            {
                Log.LogInformation($"{methodName}, FileName: {simplePath}, fileId: {model.FileId}, position: {position + segment.Offset}, bytesToWrite: {segment.Count}, timeout: {operationTimeout.TotalSeconds}s, chunkFailures: {model.FailureCount}, tid: {tid}");
            }

            var queryString = HttpUtility.ParseQueryString(String.Empty);
            queryString["sessionId"] = _raltezaServer.SessionId;
            queryString["fileId"] = model.FileId;
            queryString["startIndex"] = (position + segment.Offset).ToString();
            if (writeStrategy.UnlockFileAfterWrite)
            {
                // Convert.ToString(false) sends the text "False".
                queryString["unlockFileAfterWrite"] = Convert.ToString(false);
            }

            var queryStringParams = queryString.ToUtf8String();
            var headers = new Dictionary<string, string>()
            {
                { "Accept", "application/json" },
                { "Content-Type", contentType }
            };

            if (_raltezaServer.ServerConfig.IncludeOwaspHeaders)
            {
                var formFileHeaders = new ContentDispositionHeaderValue("form-data")
                {
                    Name = "filename",
                    FileName = "\"" + simplePath + "\""
                };
                // The header key is the disposition type, and its value is the parameters joined
                // with "; ".
                headers.Add(formFileHeaders.DispositionType, string.Join("; ", formFileHeaders.Parameters));
            }

            var writeFileRequest = Request.CreateRequest("v1", "file", methodName, queryStringParams, operationTimeout, headers);

            var retry = true;
            while (retry && !model.Cancelled)
            {
                retry = false;
                try
                {
                    // The shared token lets a failure in another segment, or a user cancel, abort
                    // this post.
                    writeResult = await _raltezaServer.Client.PostAsync<string, ArraySegment<byte>>(writeFileRequest, segment, cancellationTokenSource.Token);
                }
                catch (Exception ex)
                {
                    var errorMessage = Log.ExceptionToString(ex);
                    if (errorMessage.Contains("Session is expired!") || errorMessage.Contains("Access token has expired"))
                    {
                        _virtualDriveEventDispatcher.Invoke(this, VirtualDriveEventArgs.Create("Session is expired!",
                            VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                        Task.Run(() =>
                        {
                            Thread.Sleep(1000);
                            _raltezaServer.VirtualDriveEvents.InvokeSessionIsExpired(null);
                        });
                        model.ProgressDialog?.StopProgressDialog();
                        model.StopWatch?.Stop();
                        model.Cancelled = true;
                    }
                    else if (!model.Cancelled)
                    {
                        if (ex is RaltezaHttpClientException authException && !string.IsNullOrEmpty(authException.AuthenticationUrl))
                        {
                            retry = true;
                            _raltezaServer.VirtualDriveEvents.InvokeProviderIsUnauthorized($"{authException.AuthenticationUrl}\n");
                            Log.LogWarning($"{methodName}, retrying, FileName: {model.SimplifiedLocalFilePath}, fileId: {model.FileId}, position: {position + segment.Offset}, {errorMessage}");
                        }
                        else
                        {
                            var msg = Log.ExceptionToString(ex);
                            // This text is what WriteSegmentAsync checks before resending the
                            // segment as two halves.
                            if (writeFileRequest.StatusCode == 524 || msg.Contains("A task was canceled.") || msg.Contains("The client did not receive a timely response"))
                            {
                                writeResult = "A task was canceled.";
                            }
                            Log.LogException(ex, $"{methodName}, FileName: {simplePath}, fileId: {model.FileId}, position: {position + segment.Offset}");
                        }
                    }
                }
            }

            return writeResult;
        }

        /// <summary>
        /// Finishes the upload with the strategy's end method. It sends the file id, a SHA-1
        /// checksum when requested and the lengths the strategy asks for. A reply of "true", in any
        /// letter case, may be followed by status polling. The result is "0" when skipped, the
        /// server's reply, error text from polling, or "A task was canceled." after a timeout-like
        /// failure.
        /// </summary>
        private async Task<string> WriteFileEndAsync(FileUploadModel model, bool calculateChecksum, WriteStrategy writeStrategy, CancellationTokenSource cancellationTokenSource)
        {
            string methodName = writeStrategy.End();
            var result = "0";
            if (model.Cancelled || model.FailureCount > 0)
            {
                return result;
            }
            // Hashes the local file's current content, which can take a while on large files,
            // before any request is sent.
            var checksum = calculateChecksum ? FileComputeSha1HashString(model.LocalFilePath) : string.Empty;

            var simplePath = FileUploadModel.SimplifyPath(model.LocalFilePath);
            int tid = Thread.CurrentThread.ManagedThreadId;

            // An unknown length is read from disk so the length parameters below are never sent as
            // 0 or negative.
            if (model.FileLen <= 0)
            {
                model.FileLen = new FileInfo(model.LocalFilePath).Length;
            }
            var queryString = HttpUtility.ParseQueryString(string.Empty);
            queryString["sessionId"] = _raltezaServer.SessionId;
            queryString["fileId"] = model.FileId;
            queryString["checksum"] = checksum;

            if (writeStrategy.RequiredFileLength)
            {
                queryString["requiredFileLength"] = model.FileLen.ToString();
            }

            if (writeStrategy.ModifiedDataLength)
            {
                queryString["modifiedDataLength"] = model.BytesWritten.ToString();
            }

            if (writeStrategy.FileLengthAtEnd)
            {
                queryString["fileLength"] = model.FileLen.ToString();
            }

            if (Log.IsDetailed())
            {
                Log.LogInformation($"{methodName}, FileName: {simplePath}, FileId: {model.FileId}" +
                                         $"{(calculateChecksum ? ", Checksum: " + checksum : string.Empty)}" +
                                         $"{(writeStrategy.FileLengthAtEnd ? $", FileLength: {model.FileLen}" : string.Empty) }" +
                                         $"{(writeStrategy.RequiredFileLength ? $", RequiredFileLength: {model.FileLen}" : string.Empty) }" +
                                         $"{(writeStrategy.ModifiedDataLength ? $", ModifiedDataLength: {model.BytesWritten}" : string.Empty) }" +
                                         $", ChunkFailures: {model.FailureCount}, tid: {tid}");
            }

            var headers = new Dictionary<string, string>() { { "Accept", "application/json" } };
            var endRequest = Request.CreateRequest("v1", "file", methodName, queryString.ToUtf8String(), headers: headers, cancellationTokenSource: cancellationTokenSource);
            Request statusRequest = null; // only used for Write_6a.PollEndStatus

            var retry = true;
            while (retry)
            {
                retry = false;
                // A cancel from another chunk or from the dialog stops the end request, and the
                // flag is copied onto the model.
                if (model.Cancelled || cancellationTokenSource.IsCancellationRequested)
                {
                    model.Cancelled = true;
                    break; // outer code picks up cancel.
                }

                try
                {
                    // don't send the request if the last chunk returned success.
                    if (result?.ToLowerInvariant() != "true")
                    {
                        result = await _raltezaServer.Client.GetAsync<string>(endRequest);
                    }

                    if (result?.ToLowerInvariant() == "true")
                    {
                        if (writeStrategy.PollEndStatus)
                        {
                            // Only the logs and the status request use this name; the end request
                            // was already built with the strategy's name.
                            methodName = "WriteFile6Status";

                            // After an authentication retry, result is already "true", so the end
                            // request is skipped and polling resumes with the status request built
                            // the first time.
                            if (statusRequest == null)
                            {
                                queryString = HttpUtility.ParseQueryString(string.Empty);
                                queryString["sessionId"] = _raltezaServer.SessionId;
                                queryString["fileId"] = model.FileId;
                                statusRequest = Request.CreateRequest("v1", "file", methodName, queryString.ToUtf8String(), headers: headers);
                            }

                            string status;
                            // Polls once a second while the status starts with "InProgress".
                            // "Success" leaves the loop with result still "true". Any other status
                            // becomes the returned error text and ends the loop.
                            do
                            {
                                status = await _raltezaServer.Client.GetAsync<string>(statusRequest);
                                if (Log.IsDetailed())
                                {
                                    Log.LogInformation($"{methodName}, {status}, fileId: {model.FileId}, tid: {Thread.CurrentThread.ManagedThreadId}");
                                }

                                if (status == "Success")
                                {
                                    if (Log.IsDetailed())
                                    {
                                        Log.LogInformation($"{methodName}, {status}, FileName: {simplePath}");
                                    }
                                    break;
                                }

                                if (status.StartsWith("InProgress"))
                                {
                                    await Task.Delay(1000);
                                }
                                else
                                {
                                    Log.LogError($"{writeStrategy.End()}, status: {status}");
                                    result = $"{writeStrategy.End()}, {status}";
                                }
                            } while (status.StartsWith("InProgress") && !model.Cancelled);
                        }
                    }
                }
                catch (Exception e)
                {
                    var errorMessage = Log.ExceptionToString(e);
                    if (errorMessage.Contains("Session is expired!") || errorMessage.Contains("Access token has expired"))
                    {
                        _virtualDriveEventDispatcher.Invoke(this, VirtualDriveEventArgs.Create("Session is expired!",
                            VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                        Task.Run(() =>
                        {
                            Thread.Sleep(1000);
                            _raltezaServer.VirtualDriveEvents.InvokeSessionIsExpired(null);
                        });
                        model.ProgressDialog?.StopProgressDialog();
                        model.StopWatch?.Stop();
                        model.Cancelled = true;
                    }
                    else if (!model.Cancelled)
                    {
                        if (e is RaltezaHttpClientException authException && !string.IsNullOrEmpty(authException.AuthenticationUrl))
                        {
                            retry = true;
                            _raltezaServer.VirtualDriveEvents.InvokeProviderIsUnauthorized($"{authException.AuthenticationUrl}\n");
                            Log.LogWarning($"{methodName}, retrying, FileName: {model.SimplifiedLocalFilePath}, fileId: {model.FileId}, {errorMessage}");
                        }
                        else
                        {
                            var msg = Log.ExceptionToString(e);
                            // A 524 status on either request, or timeout-like exception text,
                            // gives "A task was canceled." as the result.
                            if (endRequest.StatusCode == 524 || statusRequest?.StatusCode == 524 || msg.Contains("A task was canceled.") || msg.Contains("The client did not receive a timely response"))
                            {
                                result = "A task was canceled.";
                            }
                            Log.LogException(e, $"{methodName}, FileName: {model.SimplifiedLocalFilePath}");
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Formats the hash as lowercase hex with no separators, so bytes AB CD give "abcd". A
        /// missing file gives an empty string, which is then sent as an empty checksum.
        /// </summary>
        private static string FileComputeSha1HashString(string filename)
        {
            byte[] checksum = FileComputeSha1Hash(filename);
            var result = String.Empty;
            if (checksum != null)
            {
                result = BitConverter.ToString(checksum).Replace("-", string.Empty).ToLowerInvariant();
            }
            return result;
        }

        /// <summary>
        /// Returns null for an empty name or a missing file. FileShare.ReadWrite lets the file be
        /// read while other handles have it open for reading or writing.
        /// </summary>
        private static byte[] FileComputeSha1Hash(string filename)
        {
            byte[] checksum = null;
            if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
            {
                using (var sha512 = SHA1.Create())
                using (var stream = new FileStream(filename,
                    FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite, ShaStreamBufferSize, FileOptions.None))
                {
                    checksum = sha512.ComputeHash(stream);
                }
            }
            return checksum;
        }
    }
}
