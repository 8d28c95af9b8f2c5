using AlviZa.LogServiceBLL;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace AlviZa.FileTransferBLL.DownloadBLL
{
	/// <summary>
	/// This is responsible for downloading a file in chunks and contains the information of
	/// the file's download state.
	/// </summary>
	public class FileDownloader
	{
		/// <summary>
		/// Amount of time that a file is served from cache rather than doing download.
		/// </summary>
		public static double FileCacheTimeout { get; set; } = 1;

		/// <summary>
		/// Restricts the maximum time of download sequence in seconds. The current value may be adjusted
		/// as retries are happening in case if the initial timeout insufficient.
		/// </summary>
		public static int OperationTimeout = 60;

		/// <summary>
		/// Gets or sets the number of parallel download threads.
		/// </summary>
		public static int NumberOfDownloadThreads = 2;

		/// <summary>
		/// The required input stream buffer size to start download. Efficiency in doing bulk data transfers from network.
		/// </summary>
		public static int DownloadBufferSize = 2 * 1024 * 1024;

		/// <summary>
		/// An attribute to hold complete file information including the concepts of chunking and downloading
		/// information.
		/// </summary>
		private FileDownloadModel _fileDownloadModel;

		/// <summary>
		/// A delegate function that returns the specified file chunk information.
		/// </summary>
		private Func<string, long, long, TimeSpan, byte[]> _readFileFunc;

		/// <summary>
		/// A callback delegate function that is invoked at the end of download. This is to be run in a background thread.
		/// </summary>
		private Action<string, bool> _downloadCallback;

		/// <summary>
		/// Indicates if the download process is started or not.
		/// </summary>
		private bool _downloadIsStarted;

		/// <summary>
		/// List of chunks 
		/// </summary>
		private List<DownloadFileChunkModel> _file;

		/// <summary>
		/// List of ManualResetEvent for each thread.
		/// </summary>
		private List<WaitHandle> _waitHandleList;

		/// <summary>
		/// Cancellation token to abort all dowload threads.
		/// </summary>
		private CancellationTokenSource _cancellationToken;

		/// <summary>
		/// Gets a FileDownloadModel instance that holds the complete file download information.
		/// </summary>
		public FileDownloadModel FileDownloadModel => _fileDownloadModel;

		/// <summary>
		/// True if this downloader controls the stream dispose and it is the only owner of that.
		/// </summary>
		private bool[] _isStreamOwner = { false };

		/// <summary>
		/// Lock for protecting reads of the chunk list.
		/// </summary>
		private object _readLock = new object();

		/// <summary>
		/// Lock for protecting calls to Download.
		/// </summary>
		private object _downloadLock = new object();

		/// <summary>
		/// Private constructor, use Create.
		/// </summary>
		private FileDownloader(FileDownloadModel fileDownloadModel, Func<string, long, long, TimeSpan, byte[]> readFileFunc, Action<string, bool> downloadCallback)
		{
			_downloadIsStarted = false;
			_file = new List<DownloadFileChunkModel>();
			_waitHandleList = new List<WaitHandle>();
			_cancellationToken = new CancellationTokenSource();

			_fileDownloadModel = fileDownloadModel;
			_readFileFunc = readFileFunc;
			_downloadCallback = downloadCallback;
		}

		/// <summary>
		/// Starts download. If the size of file to be downloaded is greater than DownloadBufferSize then
		/// multiple threads will be used to download the file.
		/// </summary>
		/// <returns>Returns true if file is successfully downloaded else false if download is still in progress.</returns>
		public bool Download()
		{
			// Download may be called repeatedly (for instance once per read); only the first call
			// starts the transfer, later calls just report whether every chunk's byte count adds
			// up to the file size.
			lock (_downloadLock)
			{
				// Start downloading the file only once.
				if (!_downloadIsStarted)
				{
					_downloadIsStarted = true;

					// Files up to DownloadBufferSize (2 MB by default) are fetched in one request;
					// larger files are split into chunks on worker threads.
					if (_fileDownloadModel.FileSize <= DownloadBufferSize)
						DownloadCompleteFile();
					else
						MultiThreadDownload();
				}

				// Check for 100% completeness

				return _file.Sum(block => block.Length) == _fileDownloadModel.FileSize;
			}
		}

		/// <summary>
		/// Performs download single threaded.
		/// </summary>
		private void DownloadCompleteFile()
		{
			// Adding one event keeps Read's wait list non-empty, so Read waits on this single
			// download instead of leaving its loop at once.
			ManualResetEvent mre = new ManualResetEvent(false);
			_waitHandleList.Add(mre);

			// A single chunk covers the whole file, so the completeness check in Download compares
			// FileSize against FileSize.
			DownloadFileChunkModel file = DownloadFileChunkModel.Create(0, _fileDownloadModel.FileSize, 0, false);
			_file.Add(file);

			byte[] result = null;

			// Retry up to 3 times until download success if we get Timeout exceptions
			for (int retries = 0, retryLimit = 3; file.Downloaded == false && retries <= retryLimit; retries++)
			{
				try
				{
					// This runs on the caller's thread, so Download does not return until the
					// whole file has been fetched or has failed.
					result = _readFileFunc(_fileDownloadModel.FilePath, 0, _fileDownloadModel.FileSize, TimeSpan.FromSeconds(OperationTimeout));
					file.Downloaded = result != null;
				}
				catch (Exception ex)
				{
					string exStr = Log.ExceptionToString(ex);
					if (exStr.Contains("A task was canceled.") || exStr.Contains("The client did not receive a timely response"))
					{
						if (retries + 1 <= retryLimit)
						{
							// OperationTimeout is static and shared by all downloaders. Each retry
							// triples it and it is never reset: 60s becomes 180, 540, then 1620.
							FileDownloader.OperationTimeout *= 3;
							Log.LogInformation($"DownloadCompleteFile, {_fileDownloadModel.FilePath}, will retry with timeout {FileDownloader.OperationTimeout}s, {exStr}");
							continue;
						}
					}

					// Cancelling makes Read return null for this file instead of waiting forever
					// on a download that will never finish.
					_cancellationToken.Cancel();

					throw;
				}
			}

			if (result != null)
			{
				lock (_fileDownloadModel.FileStream)
				{
					_fileDownloadModel.FileStream.Seek(0, SeekOrigin.Begin);
					_fileDownloadModel.FileStream.Write(result, 0, result.Length);
					_fileDownloadModel.FileStream.Flush();
				}

				// The event is set only after the bytes are in the stream, so a waiting Read finds
				// the data once it wakes.
				mre.Set();

				_downloadCallback(_fileDownloadModel.FilePath, true);
				Log.LogInformation($"FileDownloader, download complete, {_fileDownloadModel.FilePath}");
				return;
			}

			// A null result still sets the event so readers stop waiting. The chunk stays not
			// downloaded, so the download is cancelled and Read returns null.
			_cancellationToken.Cancel();
			mre.Set();

			Log.LogWarning($"FileDownloader, no data, {_fileDownloadModel.FilePath}");
		}

		/// <summary>
		/// Step 1: Decides the number of threads to be used for downloading. Either it can be 1
		///         or the larger of processor count + 1 and the configured value.
		///         
		/// Step 2: Prepares blocks (chunk) of data to be downloaded at multiple threads. A complete file will be cut
		///         into multiple blocks.
		///         
		/// Step 3: Decide which packets go where. Packets are evenly assigned to all threads to balance
		///         the workload.
		///         
		/// Step 4: Launch the download in separate threads.
		/// </summary>
		private void MultiThreadDownload()
		{
			const long nMinBlockSize = 1024 * 1024;
			const long nMultiThreadThreshold = 20 * 1024 * 1024;

			// this manages the download packets to be downloaded in different threads.
			List<List<DownloadFileChunkModel>> fileChunks = new List<List<DownloadFileChunkModel>>();

			// Example: 8 processors give 9 threads, used only if that beats the configured
			// NumberOfDownloadThreads.
			int nDownloadThreads = Environment.ProcessorCount + 1;

			int nNumberOfDownloadThreads = FileDownloader.NumberOfDownloadThreads;
			long tm_partitionReadLength = DownloadBufferSize;
			
			// Step 1: Decide the number of threads
			if (_fileDownloadModel.FileSize > FileDownloader.NumberOfDownloadThreads * FileDownloader.DownloadBufferSize)
			{
				// Above 20 MB the larger of processor count + 1 and the setting is used. Between 2
				// × DownloadBufferSize and 20 MB only one thread runs.
				nNumberOfDownloadThreads = _fileDownloadModel.FileSize > nMultiThreadThreshold ? Math.Max(nDownloadThreads, nNumberOfDownloadThreads) : 1;
				// Example: a 100 MB file with 9 threads gives min(100 MB, 180 MB) = 100 MB as the
				// initial partition length.
				tm_partitionReadLength = Math.Min(_fileDownloadModel.FileSize, nMultiThreadThreshold * nNumberOfDownloadThreads);
			}

			if (Log.IsDetailed())
			{
				Log.LogInformation(
					$"MultiThreadDownload, {_fileDownloadModel.FilePath}, Bytes: {_fileDownloadModel.FileSize}, Buffer: {tm_partitionReadLength}, Threads: {nNumberOfDownloadThreads}");
			}

			// Create the thread fileChunks
			for (int n = 0; n < nNumberOfDownloadThreads; n++)
			{
				fileChunks.Add(new List<DownloadFileChunkModel>());

				ManualResetEvent mreDownloadBatchCompleted = new ManualResetEvent(false);
				_waitHandleList.Add(mreDownloadBatchCompleted);
			}

			// Step 2: Cut the complete file into chunks.
			bool bLast = false;
			// Presizing the stream lets threads write chunks at any offset in any order.
			_fileDownloadModel.FileStream.SetLength(_fileDownloadModel.FileSize);
			int nChunkID = 0;
			int n2 = 0;
			long nBlockSize = tm_partitionReadLength;
			bool bAdaptiveChange = true;

			for (long pos = 0; pos <= _fileDownloadModel.FileSize; pos += nBlockSize)
			{
				if (bAdaptiveChange)
				{
					if (nChunkID == 0 || nChunkID == 1) // we changed from adaptive to fixed when more than initial packets are transfered
					{
						// The first two chunks are sized partition / threads, at least 1 MB. With
						// the 100 MB, 9-thread example that is about 11.1 MB each.
						nBlockSize = Math.Max(tm_partitionReadLength / nNumberOfDownloadThreads, nMinBlockSize);
					}
				}

				if (pos + nBlockSize > _fileDownloadModel.FileSize)
				{
					// The last chunk is cut down to the bytes that remain. If nothing remains no
					// empty chunk is added, so a file that is an exact multiple of the block size
					// ends cleanly.
					nBlockSize = (int)(_fileDownloadModel.FileSize - pos);
					bLast = true;
					if (nBlockSize == 0)
						break;
				}

				// Instance of data to be downloaded.
				DownloadFileChunkModel fileDownloadChunks = DownloadFileChunkModel.Create(pos, nBlockSize, nChunkID, false);
				_file.Add(fileDownloadChunks);

				// Chunks go to threads round-robin. When the first round is complete the partition
				// length shrinks by the thread count (still at least 1 MB) and the adaptive phase
				// ends.
				if (n2 == nNumberOfDownloadThreads)
				{
					n2 = 0;

					if (bAdaptiveChange)
					{
						tm_partitionReadLength = Math.Max(tm_partitionReadLength / nNumberOfDownloadThreads, nMinBlockSize);
						bAdaptiveChange = false;
					}
				}

				// Step 3: Distribute these chunks amongst the number of threads to be downloaded.
				fileChunks[n2].Add(fileDownloadChunks);

				n2++;
				nChunkID++;

				if (bLast)
					break;
			}

			// Every worker runs this check when it finishes. The callback can fire more than once
			// if several workers see all chunks done.
			Func<bool> downloadComplete = () =>
			{
				bool complete;
				lock (_readLock)
				{
					complete = !_cancellationToken.IsCancellationRequested && _file.All(block => block.Downloaded == true);
				}

				if (complete)
				{
					_downloadCallback(_fileDownloadModel.FilePath, true);
					return true;
				}

				return false;
			};

			// Step 4: Launch downloading of each chunk in separate threads.
			for (int i = 0; i < nNumberOfDownloadThreads; i++)
			{
				object[] tmParameters = {
					_waitHandleList[i],
					fileChunks[i],
					_readFileFunc,
					_fileDownloadModel.FilePath,
					_fileDownloadModel.FileStream,
					_cancellationToken,
					_isStreamOwner, downloadComplete
				};

				// Launch download thread for each chunk to download.
				ThreadPool.QueueUserWorkItem(DownloadCode, tmParameters);
				// The 200 ms pause staggers the start of each worker's first request.
				System.Threading.Thread.Sleep(200);
			}
		}

		/// <summary>
		/// Splits a range into `chunks` equal parts, and the last part takes the remainder.
		/// Example: offset 0, length 10, chunks 3 gives (0,3), (3,3), (6,4).
		/// </summary>
		private static List<(long offset, long length)> Partition(long offset, long length, int chunks)
		{
			var size = length / chunks;
			return Enumerable.Range(0, chunks)
				.Select(chunkIndex => (offset + chunkIndex * size, chunkIndex == chunks - 1 ? length - (chunks - 1) * size : size))
				.ToList();
		}

		/// <summary>
		/// Code to be executed in parallel.
		/// </summary>
		/// <param name="state"></param>
		private static void DownloadCode(object state)
		{
			object[] aParameters = state as object[];

			List<DownloadFileChunkModel> lFile = aParameters[1] as List<DownloadFileChunkModel>;

			Func<string, long, long, TimeSpan, byte[]> readFileFunc = aParameters[2] as Func<string, long, long, TimeSpan, byte[]>;
			string FilePath = aParameters[3] as string;

			Stream stream = aParameters[4] as Stream;

			// Event to signal that all packets had chunks downloaded for this thread.
			ManualResetEvent mreDownloadBatchCompleted = (ManualResetEvent)aParameters[0];

			CancellationTokenSource cancelToken = (CancellationTokenSource)aParameters[5];

			bool[] isStreamOwner = (bool[])aParameters[6];

			Func<bool> downloadComplete = (Func<bool>)aParameters[7];

			foreach (DownloadFileChunkModel tmData in lFile)
			{
				// Retry up to 3 times until download success if we get Timeout exceptions
				for (int retries = 0, retryLimit = 3; tmData.Downloaded == false && retries <= retryLimit; retries++)
				{
					try
					{
						if (cancelToken.IsCancellationRequested)
							break;

						// Each retry splits the chunk into one more request (1, 2, 3, then 4
						// parts), so every network call is smaller.
						foreach (var (offset, length) in Partition(tmData.Position, tmData.Length, retries + 1))
						{
							// Important as it's a network operation
							byte[] data = readFileFunc(FilePath, offset, length, TimeSpan.FromSeconds(OperationTimeout));

							lock (stream)
							{
								stream.Seek(offset, SeekOrigin.Begin);
								// This writes `length` bytes, so readFileFunc must return at least
								// that many, or Write throws and the chunk is retried or the
								// download cancelled.
								stream.Write(data, 0, (int)length);
							}

						}

						tmData.Downloaded = true;
						// The event may already be closed by MarkAsDone. The check avoids setting
						// a released handle.
						if (mreDownloadBatchCompleted?.SafeWaitHandle != null)
							mreDownloadBatchCompleted.Set();
					}
					catch (Exception ex)
					{
						string exStr = Log.ExceptionToString(ex);
						if (exStr.Contains("A task was canceled.") || exStr.Contains("The client did not receive a timely response"))
						{
							if (retries + 1 <= retryLimit)
							{
								// Here the shared static timeout grows by 50% per retry, not the
								// tripling used for whole-file downloads. The change affects every
								// other downloader as well.
								FileDownloader.OperationTimeout = (int)(FileDownloader.OperationTimeout * 1.5); // just to be safe increment by 50% only, since it fails big chunks as well due to network interruption
								Log.LogInformation($"DownloadChunk, {FilePath}, {tmData.Position}, will retry with timeout {FileDownloader.OperationTimeout}s, {ex.Message}");
								continue;
							}
						}

						Log.LogException(ex, $"DownloadChunk, {FilePath}, {tmData.Position}");
						// A failure on any chunk cancels the whole file. Other workers stop at
						// their next check and Read returns null.
						cancelToken.Cancel(false);
						break;
					}
				}
			}

			if (downloadComplete() || cancelToken.IsCancellationRequested)
			{
				// The shared bool array lets the last finishing worker, MarkAsDone or
				// TakeStreamOwnership all see one owner flag. Only the owner closes the stream.
				if (isStreamOwner[0])
				{
					stream.Close();
					isStreamOwner[0] = false; // make sure that the file stream is closed and we dont wait on another thread.
				}
			}
		}

		/// <summary>
		/// Read the downloaded chunks from the file.
		/// </summary>
		/// <param name="position">Position to read from.</param>
		/// <param name="bytesToRead">Number of bytes to be read starting from the position.</param>
		/// <param name="BytesRead">number of bytes read.</param>
		/// <returns>A byte array holding the specified size of file data.</returns>
		public byte[] Read(long position, long bytesToRead, out int BytesRead)
		{
			BytesRead = 0;

			if (!_cancellationToken.IsCancellationRequested)
			{
				List<DownloadFileChunkModel> blocksToRead;

				lock (_readLock)
				{
					blocksToRead = PlaceReadRequest(position, bytesToRead);
				}

				// Wait till all file's download is complete (not efficient!!!)
				while (blocksToRead.Any(x => x.Downloaded == false))
				{
					// After MarkAsDone clears the handle list there is nothing to wait on, so the
					// loop ends rather than spinning.
					if (_cancellationToken.IsCancellationRequested || (_waitHandleList?.Count ?? 0) == 0)
						break;

					// WaitAll waits for every worker's event, not just the ones holding the needed
					// chunks. The 0.25 s timeout keeps the loop re-checking the chunk flags.
					WaitHandle.WaitAll(_waitHandleList.ToArray(), TimeSpan.FromSeconds(0.25));
				}

				if (!_cancellationToken.IsCancellationRequested)
				{
					// File stream is made thread safe using a lock...
					lock (_fileDownloadModel.FileStream)
					{
						_fileDownloadModel.FileStream.Seek(position, SeekOrigin.Begin);

						byte[] data = new byte[bytesToRead];
						// Reading near the end of the file can return fewer bytes than requested.
						// The array keeps its full size, so callers should use BytesRead.
						BytesRead = _fileDownloadModel.FileStream.Read(data, 0, (int)bytesToRead);

						return data;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Retrieves the count and list of file's chunks to be read.
		/// </summary>
		/// <param name="position">Position to read from.</param>
		/// <param name="bytesToRead">Number of bytes to be read starting from the position.</param>
		/// <returns>An list of DownloadFileChunkModel instance.</returns>
		private List<DownloadFileChunkModel> PlaceReadRequest(long position, long bytesToRead)
		{
			List<DownloadFileChunkModel> blocksToRead = new List<DownloadFileChunkModel>();
			long currentDataBlockEndOffset = position + bytesToRead;

			// Find the specific chunks to read from.
			foreach (DownloadFileChunkModel block in _file)
			{
				// Chunks were added in ascending position order, so the scan can stop at the first
				// chunk that starts past the requested range.
				if (block.Position > currentDataBlockEndOffset)
				{
					break;
				}
				else if (position < block.Position + block.Length && currentDataBlockEndOffset > block.Position)
				{
					blocksToRead.Add(block);
				}
			}

			return blocksToRead;
		}

		/// <summary>
		/// Cancels all threads and resets the download information.
		/// </summary>
		public void MarkAsDone()
		{
			lock (_readLock)
			{
				// Cancel comes first so that workers and waiting readers stop before their handles
				// and chunks are released.
				_cancellationToken.Cancel();

				_file.Clear();

				foreach (WaitHandle waitHandle in _waitHandleList)
					waitHandle.Close();

				// Download may have mre left as tasks have been cancelled. So make sure to release everything.
				_waitHandleList.Clear();

				if (_isStreamOwner[0])
				{
					// close the file stream here
					_fileDownloadModel.FileStream.Close();
					_isStreamOwner[0] = false;
				}
			}
		}

		/// <summary>
		/// Prevent the destroy of stream. File stream can be reused other wise it will create overhead to create
		/// new file stream as this is managed by an MRU policy. 
		/// </summary>
		/// <param name="stream">Stream that is to be used as owner</param>
		/// <returns>True if successful False otherwise.</returns>
		public bool TakeStreamOwnership(Stream stream)
		{
			// Note if stream is null we may have already switched ownership.
			if (stream != null && stream.CanWrite)
			{
				// Indicates that we need to close and dispose the stream as we are the last owner of that stream.
				_isStreamOwner[0] = true;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Factory method to create FileDownloader instance.
		/// </summary>
		/// <param name="fileDownloadModel"></param>
		/// <param name="readFileFunc"></param>
		/// <param name="downloadCallback"></param>
		/// <returns></returns>
		public static FileDownloader Create(FileDownloadModel fileDownloadModel, Func<string, long, long, TimeSpan, byte[]> readFileFunc, Action<string, bool> downloadCallback)
		{
			return new FileDownloader(fileDownloadModel, readFileFunc, downloadCallback);
		}
	}
}
