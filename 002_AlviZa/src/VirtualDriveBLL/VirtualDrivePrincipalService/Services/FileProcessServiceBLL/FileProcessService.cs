/*
 * Tracks which process opened each file and reports the path through ProcessExited when that
 * process ends. Open registers one process per path and subscribes to its Exited event.
 * FileProcessExited removes the entry and raises the event, so the path can be registered again
 * afterwards.
 */
using AlviZa.LogServiceBLL;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Services.FileProcessServiceBLL;

public class FileProcessService
{
    private ConcurrentDictionary<string, Process> _fileProcessList;

    public event Action<string> ProcessExited;

    public FileProcessService()
    {
        _fileProcessList = new ConcurrentDictionary<string, Process>();
    }

    public void Open(string filePath, int processId)
    {
        //ignore tmp office files
        if (filePath.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return;

        //ignore office temp file ignore word stored in folder, avoid closing file
        if (filePath.Contains("~")) return;

        //ignore db files, Access apparently opens 2 instances at the same time 
        if (filePath.EndsWith(".db", StringComparison.OrdinalIgnoreCase)) return;

        // Only the first process seen for a path is tracked. Later opens of that path are ignored
        // until the process exits.
        if (!_fileProcessList.ContainsKey(filePath))
        {
            try
            {
                var process = Process.GetProcessById(processId);
                process.EnableRaisingEvents = true;
                process.Exited += (o,e) => FileProcessExited(filePath);
                // GetOrAdd keeps an existing entry if the same path was added first from another
                // call.
                _fileProcessList.GetOrAdd(filePath, process);
            }
            catch (Exception ex)
            {
                // A process that is gone or cannot be read is only logged, as a warning and only
                // when detailed logging is on.
                if (Log.IsDetailed()) Log.LogWarning($"FileProcessService, Path: {filePath}, " + Log.ExceptionToString(ex));
            }
        }
    }

    private void FileProcessExited(string filePath)
    {
        // TryRemove makes the event fire once per registered entry, even if more than one Exited
        // handler runs for the path.
        if (_fileProcessList.TryRemove(filePath, out _))
        {
            ProcessExited?.Invoke(filePath);
        }
    }
}
