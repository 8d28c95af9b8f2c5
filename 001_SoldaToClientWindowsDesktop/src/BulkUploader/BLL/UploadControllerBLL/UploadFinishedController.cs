using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AlviZa.Ralteza.Collections;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL.Enums;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL.EventArgs;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadServerApiBLL;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.UploadControllerBLL
{
    /// <summary>
    /// Decides what follows the end of a file's upload: a failed file is tried again after
    /// RetryUploadAfter seconds (up to MaxUploadTries tries), then shown as "Upload failed".
    /// Every file that is done goes into the report, a CSV text that Log writes.
    /// </summary>
    public class UploadFinishedController
    {
        public const int MaxUploadTries = 3;
        /// <summary>From this many files on, successful files are only counted, not listed.</summary>
        public const int LotOfFilesLimit = 10000;

        private readonly IUploadWindow _uploadWindow;
        private readonly StringBuilder _report;
        private readonly int _retryUploadAfter;
        private readonly List<string> _rows = new List<string>();
        private readonly Dictionary<FileUploadTaskResult, int> _counts = new Dictionary<FileUploadTaskResult, int>();
        private bool _allCanceled;

        /// <summary>Too many files to list each successful or cancelled one.</summary>
        public bool lotOfFiles;

        public UploadFinishedController(IUploadWindow uploadWindow, IFileUploadApi fileUploadApi, StringBuilder report, int retryUploadAfter)
        {
            _uploadWindow = uploadWindow;
            _report = report;
            _retryUploadAfter = retryUploadAfter;
        }

        public void SetMode(int totalNumberOfFiles)
        {
            lotOfFiles = totalNumberOfFiles >= LotOfFilesLimit;
        }

        /// <summary>No file is tried again from now on.</summary>
        public void CancelAll()
        {
            _allCanceled = true;
        }

        /// <summary>The files not started yet, as cancelled.</summary>
        public void LogFilesAsCanceled(DiskList<FileUploadModel> fileUploadModelList)
        {
            while (fileUploadModelList.GetNext(out var fileUploadModel))
            {
                AddToReport(fileUploadModel, FileUploadTaskResult.Canceled, string.Empty);
            }
        }

        public UploadFinishedResult Execute(object sender, FileUploadTaskFinishedEventArgs e)
        {
            var result = new UploadFinishedResult();
            if (e.FileUploadTaskResult == FileUploadTaskResult.Error)
            {
                if (e.TryReupload && !_allCanceled && sender is FileUploadTask fileUploadTask && fileUploadTask.TotalUploadTries < MaxUploadTries)
                {
                    // The file keeps its place among the running uploads until its next try ends.
                    _uploadWindow.SetErrorFileUploadControl(e.FileUploadModel, e.ErrorMessage, $"Retrying in {_retryUploadAfter} s");
                    Task.Delay(TimeSpan.FromSeconds(_retryUploadAfter)).ContinueWith(t =>
                    {
                        if (!_allCanceled)
                        {
                            fileUploadTask.Execute();
                        }
                    });
                    return result;
                }
                AddToReport(e.FileUploadModel, e.FileUploadTaskResult, e.ErrorMessage);
                if (e.CancelAllUploads)
                {
                    return result;
                }
                _uploadWindow.SetErrorFileUploadControl(e.FileUploadModel, e.ErrorMessage, "Upload failed");
                result.StartNewUpload = true;
                return result;
            }
            AddToReport(e.FileUploadModel, e.FileUploadTaskResult, e.ErrorMessage);
            result.StartNewUpload = true;
            result.RemoveControl = true;
            return result;
        }

        private void AddToReport(FileUploadModel fileUploadModel, FileUploadTaskResult fileUploadTaskResult, string message)
        {
            lock (_rows)
            {
                _counts[fileUploadTaskResult] = _counts.TryGetValue(fileUploadTaskResult, out int count) ? count + 1 : 1;
                if (lotOfFiles && (fileUploadTaskResult == FileUploadTaskResult.Success || fileUploadTaskResult == FileUploadTaskResult.Canceled))
                {
                    return;
                }
                _rows.Add(string.Join(",", new[] { fileUploadModel.LocalFilePath, fileUploadModel.ServerFilePath, fileUploadTaskResult.ToString(), message ?? string.Empty }
                    .Select(v => "\"" + v.Replace("\"", "\"\"") + "\"")));
            }
        }

        /// <summary>Writes the report (a CSV line per file) and the counts to the log.</summary>
        public void Log()
        {
            lock (_rows)
            {
                _report.AppendLine("Local file,Server file,Result,Message");
                _rows.ForEach(row => _report.AppendLine(row));
                AlviZa.LogServiceBLL.Log.LogInformation("BulkUploader finished: " + string.Join(", ", _counts.Select(c => $"{c.Key} {c.Value}")));
            }
        }
    }

    public class UploadFinishedResult
    {
        /// <summary>The file is done: the next one may start.</summary>
        public bool StartNewUpload { get; set; }
        /// <summary>The file's row leaves the upload window.</summary>
        public bool RemoveControl { get; set; }
    }
}
