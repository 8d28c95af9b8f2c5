using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AlviZa.FileTransferBLL.UploadBLL
{
    /// <summary>
    /// Sends one file's writes to the server. The drive writes the data to the local cache file
    /// first; Write reads it back from there and hands it to the write call. WriteEnd finishes the
    /// upload: the whole file through the direct upload when the file can take an upload session,
    /// else an empty write at 0, the end marker of the start/write/end protocol.
    /// </summary>
    public abstract class FileUploader
    {
        public static int NumberOfUploadThreads = 1;

        /// <summary>Bytes sent by one write call at most.</summary>
        public static int UploadBufferSize = 1 << 20;

        public static SmoothedValue UploadMBPerSecond = new SmoothedValue();

        /// <summary>Owner window of the upload progress dialogs.</summary>
        public static IntPtr MainWindowHandle = IntPtr.Zero;

        private readonly Action<string> _log;
        private readonly Action<FileUploadModel, byte[], long, int> _writeFile;
        private readonly Action<string, long> _setFileSize;
        private readonly Func<FileUploadModel, Task<DateTime>> _uploadFile;
        private readonly string _path;
        private bool _done;

        public FileUploadModel FileInfo { get; }

        public bool AllowQueueUpload { get; }

        public long UploadFileSize => FileInfo.FileLen;

        /// <summary>When the last write came, so that uploads left open can be finished.</summary>
        public DateTime LastWriteTimeUtc { get; private set; } = DateTime.UtcNow;

        protected FileUploader(FileUploadModel fileUploadModel, Action<string> log,
            Action<FileUploadModel, byte[], long, int> writeFileFunc, Action<string, long> setFileSizeFunc,
            Func<FileUploadModel, Task<DateTime>> uploadFileFunc, bool allowQueueUpload)
        {
            FileInfo = fileUploadModel;
            // The model's path is switched to the server form during write calls; the drive path
            // is kept here for the size calls.
            _path = fileUploadModel.ServerFilePath;
            _log = log;
            _writeFile = writeFileFunc;
            _setFileSize = setFileSizeFunc;
            _uploadFile = uploadFileFunc;
            AllowQueueUpload = allowQueueUpload;
        }

        /// <summary>
        /// The size of one write call for a file of this length: what one second carries at the
        /// measured speed, never below UploadBufferSize nor above the file.
        /// </summary>
        public static long ChunkSize(long length)
        {
            long perSecond = (long)(UploadMBPerSecond.Value() * (1 << 20));
            long size = Math.Max(UploadBufferSize, perSecond);
            return length > 0 ? Math.Min(size, length) : size;
        }

        private bool IsDirectUpload => _uploadFile != null && FileInfo.CanCreateUploadSession;

        /// <summary>Sends the bytes the drive wrote at position, read back from the local cache file.</summary>
        public void Write(long position, long length)
        {
            LastWriteTimeUtc = DateTime.UtcNow;
            FileInfo.FileLen = Math.Max(FileInfo.FileLen, position + length);
            if (_done || FileInfo.Cancelled || IsDirectUpload || length <= 0)
            {
                return;
            }

            using (var stream = new FileStream(FileInfo.LocalFilePath, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            {
                long callSize = Math.Max(CallSize(length), 1);
                for (long offset = position; offset < position + length; offset += callSize)
                {
                    byte[] data = new byte[(int)Math.Min(callSize, position + length - offset)];
                    stream.Seek(offset, SeekOrigin.Begin);
                    int read = 0;
                    while (read < data.Length)
                    {
                        int n = stream.Read(data, read, data.Length - read);
                        if (n <= 0) throw new EndOfStreamException($"{FileInfo.LocalFilePath}: {offset + read} of {position + length} bytes");
                        read += n;
                    }

                    Send(data, offset);
                }
            }
        }

        /// <summary>How many bytes of a write of this length go in one call.</summary>
        protected abstract long CallSize(long length);

        private void Send(byte[] data, long position)
        {
            try
            {
                _writeFile(FileInfo, data, position, data.Length);
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref FileInfo.FailureCount);
                _log?.Invoke($"FileUploader, FileName: {FileInfo.DriveLetterPath}, Position: {position}, failed: {ex.Message}");
                throw;
            }
        }

        public void WriteEnd()
        {
            if (_done || FileInfo.Cancelled)
            {
                return;
            }

            if (IsDirectUpload)
            {
                try
                {
                    _uploadFile(FileInfo).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref FileInfo.FailureCount);
                    _log?.Invoke($"FileUploader, FileName: {FileInfo.DriveLetterPath}, upload failed: {ex.Message}");
                }

                return;
            }

            Send(new byte[0], 0);
        }

        /// <summary>The file's new length goes with the upload, and to the server when a size call is given.</summary>
        public void SetUploadFileSize(long size)
        {
            FileInfo.FileLen = size;
            _setFileSize?.Invoke(_path, size);
        }

        /// <summary>The upload is over: later writes and ends are ignored.</summary>
        public void MarkAsDone()
        {
            _done = true;
        }
    }
}
