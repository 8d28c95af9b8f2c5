/*
 * Uploads the written regions of a local file to the server in chunks. Callers report each write
 * through AddDataToBuffer. When the reported bytes reach the buffer size, the collected ranges go
 * to a background task, which merges overlapping ranges, reads them back from localPath and posts
 * each one through UploadFileChunk. A semaphore limits how far the caller can get ahead of running
 * tasks. UploadDataFromBuffer sends the remaining ranges synchronously, and
 * BlockUntilUploadIsFinished waits for every task started so far. Only offsets and lengths are
 * recorded, never the bytes themselves.
 */
using callback.CBFSConnect;
using AlviZa.LogServiceBLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SoldaTo.Client.Windows.Desktop.BLL.VirtualDrive
{
    class FileUpload
    {
        IntPtr intPtr;
        string serverPath;
        string localPath;
        int threadNumber;
        public int _bufferSize;
        MwdServer _mwdServer;
        int _totalBytesOnBuffer;
        long _uploadPosition;
        byte[] _buffer;

        /// <summary>
        /// Half-open ranges [position, position + bytes) reported since the last flush.
        /// </summary>
        public List<Interval<long>> _intervalList;


        Task _uploadChunkTask;
        LinkedList<Task> _uploadTasks;
        Semaphore _semaphore;
        UploadFileChunk _uploadFileChunk;

        object uploadFinishedLock = new object();

        public FileUpload(IntPtr intPtr, string serverPath, string localPath, int threadNumber, int bufferSize, MwdServer mwdServer)
        {
            this.intPtr = intPtr;
            this.serverPath = serverPath;
            this.localPath = localPath;
            this.threadNumber = threadNumber;
            _bufferSize = bufferSize;
            _mwdServer = mwdServer;
            _intervalList = new List<Interval<long>>();
            _uploadChunkTask = Task.FromResult(true);
            _uploadTasks = new LinkedList<Task>();
            _totalBytesOnBuffer = 0;
            _uploadPosition = 0;
            _buffer = new byte[_bufferSize];
            // The caller takes a slot after starting each task, and each task gives one back. With
            // threadNumber 2, the third flush starts its task and then blocks until an earlier
            // task finishes. The maximum is one above the initial count because a task can release
            // its slot before the caller's WaitOne for it runs.
            _semaphore = new Semaphore(threadNumber, threadNumber + 1);
            _uploadFileChunk = new UploadFileChunk(mwdServer.MwdServerName, mwdServer.SessionId, serverPath);        
        }

        /// <summary>
        /// Example with a bufferSize of 100: writes of 60 bytes at 0 and 50 bytes at 60 bring the
        /// total to 110. The ranges [0,60) and [60,110) then go to a task, and the total resets to
        /// 0. The total counts reported bytes, so writing the same range twice counts twice.
        /// </summary>
        public void AddDataToBuffer(long position, int bytesToWrite)
        {
            _intervalList.Add(new Interval<long>(position, position + bytesToWrite));
            _totalBytesOnBuffer += bytesToWrite;
            if (_totalBytesOnBuffer >= _bufferSize)
            {
                // The task needs its own list because _intervalList is cleared right after the
                // task is started.
                var intervalListCopy = new List<Interval<long>>(_intervalList.ToArray());
                _uploadTasks.AddFirst(Task.Run(() => { UploadChunk(intervalListCopy); }));
                _uploadPosition += _totalBytesOnBuffer;
                _totalBytesOnBuffer = 0;
                _intervalList.Clear();

                _semaphore.WaitOne();
            }            
        }

        /// <summary>
        /// Sorts the ranges by Start and merges those that overlap or touch. Example: [0,60),
        /// [50,80), [80,90) and [100,110) become [0,90) and [100,110). Each merged range is read
        /// from the local file and sent at its own offset.
        /// </summary>
        private void UploadChunk(List<Interval<long>> intervalListCopy)
        {
            try
            {

                List<Interval<long>> mergedIntervals = new List<Interval<long>>();
                var orderedList = intervalListCopy.OrderBy(x => x.Start);
                foreach (var interval in orderedList)
                {
                    if (mergedIntervals.Count == 0 || mergedIntervals[mergedIntervals.Count - 1].End < interval.Start)
                    {
                        mergedIntervals.Add(interval);
                    }
                    else
                    {
                        long end = Math.Max(mergedIntervals[mergedIntervals.Count - 1].End, interval.End);
                        mergedIntervals[mergedIntervals.Count - 1].End = end;
                    }
                }

                using (FileStream fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) 
                {
                    foreach (var interval in mergedIntervals)
                    {
                        // A merged range must fit in an int, or Convert.ToInt32 throws
                        // OverflowException.
                        int chunkLength = Convert.ToInt32(interval.End - interval.Start);
                        byte[] chunkOfBytes = new byte[chunkLength];
                        fs.Seek(interval.Start, SeekOrigin.Begin);
                        fs.Read(chunkOfBytes, 0, chunkLength);
                        _uploadFileChunk.WriteFile3(interval.Start, chunkLength, chunkOfBytes);
                    }
                }
                // The slot is returned on success and on failure. A failure is rethrown into the
                // task and comes out of BlockUntilUploadIsFinished.
                _semaphore.Release();
            }
            catch (Exception ex)
            {
                Log.LogException($"ERROR: UploadFileChunk ");
                Log.LogException(ex, "");
                _semaphore.Release();
                throw;
            }
        }

        /// <summary>
        /// Uses the same sort-and-merge as UploadChunk, but runs on the calling thread. It then
        /// resets the byte total, so BufferHasDataToUpload becomes false. It does not wait for
        /// running chunk tasks; BlockUntilUploadIsFinished does that.
        /// </summary>
        public void UploadDataFromBuffer()
        {
            List<Interval<long>> mergedIntervals = new List<Interval<long>>();
            var orderedList = _intervalList.OrderBy(x => x.Start);
            foreach (var interval in orderedList)
            {
                if (mergedIntervals.Count == 0 || mergedIntervals[mergedIntervals.Count - 1].End < interval.Start)
                {
                    mergedIntervals.Add(interval);
                }
                else
                {
                    long end = Math.Max(mergedIntervals[mergedIntervals.Count - 1].End, interval.End);
                    mergedIntervals[mergedIntervals.Count - 1].End = end;
                }
            }

            using (FileStream fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) 
            {
                foreach (var interval in mergedIntervals)
                {
                    int chunkLength = Convert.ToInt32(interval.End - interval.Start);
                    byte[] chunkOfBytes = new byte[chunkLength];
                    fs.Seek(interval.Start, SeekOrigin.Begin);
                    fs.Read(chunkOfBytes, 0, chunkLength);
                    _uploadFileChunk.WriteFile3(interval.Start, chunkLength, chunkOfBytes);
                }
            }
            _totalBytesOnBuffer = 0;
            _uploadPosition = 0;
        }

        /// <summary>
        /// True when writes have been reported since the last flush or the last
        /// UploadDataFromBuffer.
        /// </summary>
        public bool BufferHasDataToUpload
        {
            get { return _totalBytesOnBuffer > 0; }
        }

        /// <summary>
        /// Waits for every chunk upload started so far; a failed chunk upload is rethrown here.
        /// </summary>
        public void BlockUntilUploadIsFinished()
        {
            lock (uploadFinishedLock)
            {
                Task.WaitAll(_uploadTasks.ToArray());
            }
        }

        public IntPtr Key
        {
            get
            {
                return intPtr;
            }
        }

        public string MwdPath
        {
            get
            {
                return serverPath;
            }
        }

        public int GetLength()
        {
            return 0;
        }

        public void RemoveData()
        {
        }

        public long? GetPosition()
        {
            return 0;
        }

        public byte[] GetBuffer()
        {
            return null;
        }
    }
}
