/*
 * Keeps process-wide static caches for a virtual drive: it copies a file from an MwdServer into a
 * caller-supplied stream in 512 KiB blocks on a BackgroundWorker, lets readers check progress and
 * read back bytes, and tracks lock states and lock owners of files. StartDownload registers the
 * stream, a byte count and a busy flag under lock(_locks) before the worker runs. Worker_DoWork
 * and ReadDownloadedBytes take turns on that per-file flag so a write and a read never move the
 * shared stream position at the same time. StopDownload cancels the worker and removes every
 * download entry for the name. The lock-info and locked-file dictionaries are used without taking
 * any lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.IO;
using SoldaTo.Client.Windows.Desktop.BLL.VirtualDrive;
using System.Threading;

namespace SoldaTo.Client.Windows.Desktop.BLL.VirtualDrive
{
    /// <summary>
    /// All state is static, so a file name can have only one registered download at a time in the
    /// whole process.
    /// </summary>
    public class FilesCache
    {
        /// <summary>
        /// Dictionary for  Background Workers
        /// </summary>

        private static Dictionary<string, BackgroundWorker> _backgroundWorkers = new Dictionary<string, BackgroundWorker>();
        /// <summary>
        /// Streams are supplied by the caller of StartDownload; removing an entry here does not
        /// close the stream.
        /// </summary>
        private static Dictionary<string, Stream> _downloadedFiles = new Dictionary<string, Stream>();
        /// <summary>
        /// Sum of the lengths of the blocks written so far; blocks are written in order from offset
        /// 0, so the count is also the end of the written part.
        /// </summary>
        private static Dictionary<string, int> _downloadedBytes = new Dictionary<string, int>();
        /// <summary>
        /// Per-file busy flag polled by the worker and by readers so that a stream write and a
        /// stream read never interleave on the same position. A lock on this dictionary makes the
        /// flag's check and set one step, and guards every use of the download dictionaries.
        /// </summary>
        private static Dictionary<string, bool> _locks = new Dictionary<string, bool>();

        /// <summary>
        /// Last known lock state of each file and when it was recorded, read by CheckFileLock to
        /// tell whether that state is still fresh.
        /// </summary>
        private static Dictionary<string, FileLockInfo> _fileLocksInfo = new Dictionary<string, FileLockInfo>();

        /// <summary>
        /// Dictionary for locked files
        /// </summary>

        private static Dictionary<string, string> _lockedFiles = new Dictionary<string, string>();

        /// <summary>
        /// Checks if input parameter is a temp file
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>

        public static bool IsTempFile(string fileName)
        {
            //Retreive file name
            int lastSlashIndex = fileName.LastIndexOf('\\');
            // A name with no backslash gives an index of -1, and Substring(0, -1) throws. For
            // "C:\docs\~$report.docx" the part after the last backslash is "~$report.docx", which
            // gives true.
            string filePath = fileName.Substring(0, lastSlashIndex);
            string modifiedFileName = fileName.Substring(lastSlashIndex + 1);
            if (modifiedFileName.StartsWith("~$"))
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// The three Add calls throw ArgumentException if the name is already registered, so a
        /// second download of the same name fails until StopDownload runs. The flag starts false,
        /// meaning free, and the count starts at 0.
        /// </summary>
        public static void StartDownload(MwdServer mwdServer, string fileName, int length, Stream fileStream)
        {
            lock (_locks)
            {
                _downloadedFiles.Add(fileName, fileStream);
                _downloadedBytes.Add(fileName, 0);
                _locks.Add(fileName, false);
                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerSupportsCancellation = true;
                worker.DoWork += Worker_DoWork;
                worker.RunWorkerAsync(new TempClass()
                {
                    MwdServer = mwdServer,
                    FileName = fileName,
                    Length = length
                });

                // The worker is added only after RunWorkerAsync; the worker waits for this lock
                // before it looks up its entries.
                _backgroundWorkers.Add(fileName, worker);
            }
        }

        private static void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                BackgroundWorker worker = (BackgroundWorker)sender;
                TempClass _temp = e.Argument as TempClass;
                Guard.NotNull(_temp, nameof(_temp));
                Guard.NotNull(_temp.FileName, nameof(_temp.FileName));

                Stream fileStream;
                lock (_locks)
                {
                    fileStream = _downloadedFiles[_temp.FileName];
                }

                // Example: a Length of 1,200,000 gives ceil(2.29) = 3 blocks at offsets 0, 524288
                // and 1048576, the last one 1,200,000 - 1,048,576 = 151,424 bytes long. A Length
                // of 0 gives no blocks and writes nothing.
                int numberOfByteArrays = Convert.ToInt32(Math.Ceiling(_temp.Length / 524288d));
                for (int i = 0; i < numberOfByteArrays; i++)
                {
                    long offset = i * 524288;
                    int length = (i + 1) == (numberOfByteArrays) ? _temp.Length - (int)offset : 524288;
                    // The server read happens before the flag is taken, so readers are not held up
                    // during the call.
                    byte[] fileContent =_temp.MwdServer.ServerCall(() => _temp.MwdServer.FileReadFile(_temp.FileName, offset, length));

                    // Spins in 10 ms sleeps until the flag is clear and then takes it, the check
                    // and the set under one lock. Once StopDownload has cancelled this worker, the
                    // entries under its name may belong to a new download, so it stops.
                    while (true)
                    {
                        lock (_locks)
                        {
                            if (worker.CancellationPending)
                            {
                                e.Cancel = true;
                                return;
                            }
                            if (!_locks[_temp.FileName])
                            {
                                _locks[_temp.FileName] = true;
                                break;
                            }
                        }
                        Thread.Sleep(10);
                    }

                    // The position is set again for each block because a reader may have moved it
                    // with Seek in between.
                    fileStream.Position = offset;
                    fileStream.Write(fileContent, 0, fileContent.Length);
                    
                    lock (_locks)
                    {
                        // After StopDownload the entries are gone or a new download's, and the
                        // block counts for neither.
                        if (worker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }

                        if (_downloadedBytes.ContainsKey(_temp.FileName))
                        {
                            _downloadedBytes[_temp.FileName] += fileContent.Length;
                        }

                        _locks[_temp.FileName] = false;
                    }
                }
            }
            catch
            {
                // Any failure ends the loop and marks the work as cancelled; the error itself is
                // dropped.
                e.Cancel = true;
            }
        }



        /// <summary>
        /// The indexer throws KeyNotFoundException for a name that was never started or was already
        /// stopped. All four entries go at once, so FileIsDownloading turns false at once, even
        /// while the worker finishes its current block.
        /// </summary>
        public static void StopDownload(string FileName)
        {
            lock (_locks)
            {
                BackgroundWorker worker = _backgroundWorkers[FileName];
                if (worker.IsBusy)
                {
                    // Asks for cancellation; the DoWork loop checks it under the same lock before
                    // it takes the flag or counts a block, so it stops at its next step.
                    worker.CancelAsync();
                }

                worker?.Dispose();

                _backgroundWorkers.Remove(FileName);
                _downloadedFiles.Remove(FileName);
                _downloadedBytes.Remove(FileName);
                _locks.Remove(FileName);
            }
        }

        /// <summary>
        /// Stays true from StartDownload until StopDownload, including after every block has been
        /// written.
        /// </summary>
        public static bool FileIsDownloading(string fileName)
        {
            lock (_locks)
            {
                return _downloadedFiles.ContainsKey(fileName);
            }
        }

        /// <summary>
        /// Example: after the first block the count is 524288, so byteToCheck 524288 gives true and
        /// 524289 gives false. An unregistered name throws.
        /// </summary>
        public static bool IsByteDownloaded(string fileName, int byteToCheck)
        {
            lock (_locks)
            {
                return _downloadedBytes[fileName] >= byteToCheck;
            }
        }

        /// <summary>
        /// True when the requested position is more than 2 MiB past the written count; for example,
        /// a count of 524288 and byteToCheck 3,000,000 differ by 2,475,712, which is over
        /// 2,097,152.
        /// </summary>
        public static bool StartNewDownload(string fileName, int byteToCheck)
        {
            lock (_locks)
            {
                return (byteToCheck - (_downloadedBytes[fileName]) > 2097152);
            }
        }

        /// <summary>
        /// Waits for the same flag the worker takes, so the Seek and Read below cannot overlap a
        /// block write. The count that Read returns is not used, so any bytes of the array it does
        /// not fill stay zero.
        /// </summary>
        public static byte[] ReadDownloadedBytes(string fileName, int position, int bytesToRead)
        {
            Stream fileStream;
            while (true)
            {
                lock (_locks)
                {
                    if (!_locks[fileName])
                    {
                        _locks[fileName] = true;
                        fileStream = _downloadedFiles[fileName];
                        break;
                    }
                }
                Thread.Sleep(10);
            }


            byte[] fileContent = new byte[bytesToRead];

            // Seek is needed because the worker leaves the position at the end of the last block
            // it wrote.
            fileStream.Seek(position, SeekOrigin.Begin);
            fileStream.Read(fileContent, 0, bytesToRead);

            lock (_locks)
            {
                _locks[fileName] = false;
            }

            return fileContent;

        }

        /// <summary>
        /// Returns false only when a cached state is unlocked and was recorded less than 15 seconds
        /// ago. A locked state, a stale entry or no entry gives true. The out value is the cached
        /// state, or false with no entry. Example: an unlocked entry recorded 10 seconds ago gives
        /// false; one recorded 16 seconds ago gives true.
        /// </summary>
        public static bool CheckFileLock(string fileName, out bool value)
        {
            FileLockInfo fileLockInfo;
            if (_fileLocksInfo.TryGetValue(fileName, out fileLockInfo))
            {
                value = fileLockInfo.IsLocked;
                if (fileLockInfo.IsLocked)
                {
                    return true;
                }

                TimeSpan oldIntervalTimeSpan = new TimeSpan(0, 0, 15);
                if (fileLockInfo.CheckTime.Add(oldIntervalTimeSpan) < DateTime.Now)
                {
                    return true;
                }


                return false;
            }
            value = false;
            return true;
        }

        /// <summary>
        /// Replaces any earlier entry and stamps it with the current time, which restarts the 15
        /// second window in CheckFileLock.
        /// </summary>
        public static void SetFileLockInfo(string fileName, bool value)
        {
            if (_fileLocksInfo.ContainsKey(fileName))
            {
                _fileLocksInfo[fileName] = new FileLockInfo
                {
                    CheckTime = DateTime.Now,
                    IsLocked = value
                };
            }
            else
            {
                _fileLocksInfo.Add(fileName, new FileLockInfo()
                {
                    CheckTime = DateTime.Now,
                    IsLocked = value
                });
            }
        }

        /// <summary>
        /// The last call wins: a new owner replaces the recorded one.
        /// </summary>
        public static void AddLockedFile(string fileName, string ownerId)
        {
            if (_lockedFiles.ContainsKey(fileName))
            {
                _lockedFiles[fileName] = ownerId;
            }
            else
            {
                _lockedFiles.Add(fileName, ownerId);
            }
        }

        /// <summary>
        /// Uses ordinal string equality, so an owner id that differs only in case gives false.
        /// </summary>
        public static bool ContainsFile(string fileName, string ownerId)
        {
            if (_lockedFiles.ContainsKey(fileName) && _lockedFiles[fileName] == ownerId) return true;
            return false;
        }

        /// <summary>
        /// Returns false for an unlisted name. For a listed name it returns false only when the
        /// recorded owner differs, the extension is not in the list below, and ownerName contains
        /// "explorer.exe". The extension comparison is case-sensitive, so ".ODT" counts as
        /// unlisted.
        /// </summary>
        public static bool IsFileLockedBySpecifiedOwner(string fileName, string ownerId, string ownerName)
        {
            bool fileIsLockedBySpecifiedOwner = false;

            if (_lockedFiles.ContainsKey(fileName))
            {
                string fileExtension = Path.GetExtension(fileName);
                fileIsLockedBySpecifiedOwner = true;
                if (!(fileExtension == ".odt" || fileExtension == ".ods" || fileExtension == ".odf" || fileExtension == ".odp" || fileExtension == ".odg" || fileExtension == ".odb" || fileExtension == ".ott" || fileExtension == ".sdc" || fileExtension == ".sdd"))
                {
                    fileIsLockedBySpecifiedOwner = _lockedFiles[fileName] == ownerId;
                }

                if (!fileIsLockedBySpecifiedOwner && !ownerName.Contains("explorer.exe"))
                {
                    if (_lockedFiles.ContainsKey(fileName))
                    {
                        fileIsLockedBySpecifiedOwner = true;
                    }
                }
            }

            return fileIsLockedBySpecifiedOwner;
        }

        
        /// <summary>
        /// An owner id that does not match leaves the entry in place and raises no error.
        /// </summary>
        public static void RemoveLockedFile(string fileName, string ownerId)
        {
            //Only the owner of the lock can remove it.
            if (_lockedFiles.ContainsKey(fileName) && _lockedFiles[fileName] == ownerId)
            {
                _lockedFiles.Remove(fileName);
            }
        }

        /// <summary>
        /// ToList copies the keys, so the caller can iterate the result while entries are added or
        /// removed.
        /// </summary>
        public static List<string> GetLockedFiles()
        {
            return _lockedFiles.Keys.ToList();
        }

    }

    /// <summary>
    /// Argument for Worker_DoWork, carrying the server, the file name and the total length in
    /// bytes, which is an int.
    /// </summary>
    public class TempClass
    {
        public MwdServer MwdServer { get; set; }
        public string FileName { get; set; }
        public int Length { get; set; }
    }
}
