/*
 * Tracks files opened on the virtual drive by processes other than explorer.exe and mirrors
 * exclusive opens as server locks. LockFile records the first open of a path together with a
 * ProcessInfo that watches the opening process. An open that shares neither write nor delete, on a
 * path not ending in ".tmp", takes a server lock once. A record ends through UnlockFile or when
 * the watched process exits. On exit the controller notifies CBFS that the file changed, unlocks
 * it on the server if it was locked, and releases the DAVFileContext behind the stored GCHandle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using callback.CBFSConnect;
using AlviZa.LogServiceBLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using SoldaTo.Client.Windows.Desktop.Models;
using System.Runtime.InteropServices;

namespace SoldaTo.Client.Windows.Desktop.BLL.VirtualDrive
{
    class ProcessInfo
    {
        public event Action<string> ProcessExited;

        private Process _process;
        private int _pid;
        private string _filePath;
        /// <summary>
        /// Static, so the exit callbacks of all ProcessInfo instances run one at a time.
        /// </summary>
        private static object _processExitLock = new object();

        /// <summary>
        /// GetProcessById throws when no running process has this pid, and that exception
        /// propagates out of LockFile.
        /// </summary>
        public ProcessInfo(int pid, string filePath)
        {
            _pid = pid;
            _process = Process.GetProcessById(pid);
            _process.EnableRaisingEvents = true;
            _process.Exited += _process_Exited;
            _filePath = filePath;
        }

        private void _process_Exited(object sender, EventArgs e)
        {
            lock (_processExitLock)
            {
                if (ProcessExited != null)
                {
                    ProcessExited(_filePath);
                }
            }
        }
    }

    /// <summary>
    /// FileContext holds a GCHandle pointer that Process_ProcessExited turns back into the
    /// DAVFileContext.
    /// </summary>
    class LockInfo
    {
        public ProcessInfo Process;
        public string StreamPath = string.Empty;
        public bool IsLocked;
        public IntPtr FileContext = IntPtr.Zero;
    }

    public class FileLockController
    {
        private const int FileNotifyActionModified = 3;

        /// <summary>
        /// Keyed by the path as the caller gives it; _pathPrefix is added only for server calls.
        /// </summary>
        private ConcurrentDictionary<string, LockInfo> _fileLockList;
        private CBFS _cbfs;
        private MwdServer _mwdServer;
        private string _pathPrefix;

        public FileLockController(MwdServer mwdServer, CBFS cbfs, string pathPrefix)
        {
            _fileLockList = new ConcurrentDictionary<string, LockInfo>();
            _mwdServer = mwdServer;
            _cbfs = cbfs;
            _pathPrefix = pathPrefix;
        }

        public bool IsFileLockedLocally(string fileName)
        {
            LockInfo lockInfo = null;
            _fileLockList.TryGetValue(fileName, out lockInfo);

            if (lockInfo != null)
            {   
                return lockInfo.IsLocked;
            }

            return false;
        }

        /// <summary>
        /// processName must not be null, because Contains is evaluated before the IsNullOrEmpty
        /// check. The record is removed in every case, but the server unlock is sent only if the
        /// record was locked.
        /// </summary>
        public void UnlockFile(string processName, string filePath)
        {
            bool isProcessExplorer = processName.Contains("explorer.exe") && !string.IsNullOrEmpty(processName);
            if (!isProcessExplorer)
            {
                LockInfo lockInfo = null;
                _fileLockList.TryGetValue(filePath, out lockInfo);

                if (lockInfo != null)
                {
                    _fileLockList.TryRemove(filePath, out lockInfo);

                    if (lockInfo.IsLocked)
                    {
                        var tr = _mwdServer.ServerCall<bool>(
                        () =>
                        {
                            return _mwdServer.FileUnlockFile(_pathPrefix + filePath);
                        }
                        );
                    }
                }
            }
        }

      /// <summary>
      /// Example: FileShare.Read (1) on "\a.docx" takes a lock. FileShare.ReadWrite (3), any mode
      /// that includes Delete (4), and any path ending in ".tmp" do not.
      /// </summary>
      public void LockFile(int pid, string processName, int shareMode, string filePath, string streamFilePath, IntPtr fileContext)
      {
        bool isProcessExplorer = processName.Contains("explorer.exe") && !string.IsNullOrEmpty(processName);
        if (!isProcessExplorer)
        {
          // Only the first open of a path creates a record, so the watched process stays the first
          // opener until a lock moves the watch to the locking process.
          bool isFirstOpen = !_fileLockList.ContainsKey(filePath);
          if (isFirstOpen)
          {
            ProcessInfo procesInfo = new ProcessInfo(pid, filePath);
            procesInfo.ProcessExited += Process_ProcessExited;
            _fileLockList.TryAdd(filePath, new LockInfo { Process = procesInfo, StreamPath = streamFilePath, IsLocked = false, FileContext = fileContext });
          }

          FileShare fileShare = (FileShare)shareMode;
          bool shareWrite = fileShare.HasFlag(FileShare.Write);
          bool shareDelete = fileShare.HasFlag(FileShare.Delete);

          // if file is opened exclusively it means we should lock the file
          if (!(shareWrite || shareDelete) && !filePath.EndsWith(".tmp"))    
          {
            // The record is expected to exist because it was added above or by an earlier open.
            var lockInfo = _fileLockList[filePath];

            if (!lockInfo.IsLocked)
            {
              if (!isFirstOpen)
              {
                // The locking process now holds the file, so its exit is the one that releases it.
                lockInfo.Process.ProcessExited -= Process_ProcessExited;
                lockInfo.Process = new ProcessInfo(pid, filePath);
                lockInfo.Process.ProcessExited += Process_ProcessExited;
              }
              // IsLocked is set before the server call, and the call's result is not consulted.
              lockInfo.IsLocked = true;

              var res = _mwdServer.ServerCall<bool>(
              () =>
              {
                return _mwdServer.FileLockFile(_pathPrefix + filePath);
              });
            }
          }
        }
      }

        /// <summary>
        /// Runs from a process exit callback while ProcessInfo's static lock is held. CBFS is
        /// notified even when no record exists. Errors are logged and not rethrown, since the exit
        /// event has no caller to receive them.
        /// </summary>
        private void Process_ProcessExited(string filePath)
        {
            try
            {
                _cbfs.NotifyDirectoryChange(filePath, FileNotifyActionModified, null, false);

                LockInfo lockInfo = null;
                _fileLockList.TryGetValue(filePath, out lockInfo);
                if (lockInfo != null)
                {
                    _fileLockList.TryRemove(filePath, out lockInfo);
                    if (lockInfo.IsLocked)
                    {
                        var res = _mwdServer.ServerCall<bool>(
                        () =>
                        {
                            return _mwdServer.FileUnlockFile(_pathPrefix + filePath);
                        }
                        );
                    }

                    // FileContext must still be an allocated GCHandle; a zero or freed handle
                    // throws here, and the catch below logs it.
                    DAVFileContext context = (GCHandle.FromIntPtr(lockInfo.FileContext)).Target as DAVFileContext;
                    if (context != null)
                    {
                        context.ReleaseResources();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "");
            }
        }
    }
}
