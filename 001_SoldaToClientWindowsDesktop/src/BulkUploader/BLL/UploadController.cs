/*
 * Drives one bulk upload session between the upload window and the upload task controllers. Upload
 * lists the selection on a background task into a DiskList and rewinds it. It then creates a
 * control and task for the first MaxUserControlsOnWindow records and executes the first
 * MaxNumberOfFileUploads of them. Each finished task comes back to FileUploadTask_UploadFinished,
 * which lets UploadFinishedController judge the result, updates overall progress, frees the task
 * and pulls the next record, so the list is read forward one record per finished upload. Cancel
 * from the window, or a finish event asking to cancel everything, ends the session and closes the
 * window.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AlviZa.Ralteza.Collections;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models;
using SoldaTo.Client.Windows.Desktop.Utils;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.UploadControllerBLL;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL.EventArgs;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL
{
    public class UploadController
    {
        readonly UploadWindow _uploadWindow;
        FileUploadTasksController _fileUploadTaskController;
        UploadFinishedController _uploadFinishedController;
        /// <summary>
        /// Holds every FileUploadModel for the session. It is filled first and then read forward
        /// with GetNext.
        /// </summary>
        DiskList<FileUploadModel> _fileUploadModelList;       
        UploadControllerModel _uploadControllerModel;      
        /// <summary>
        /// Shared with UploadFinishedController, which receives it at construction, and exposed
        /// through ReportController.
        /// </summary>
        StringBuilder _reportController;
        public StringBuilder ReportController
        {
            get
            {
                return _reportController;
            }
        }

        public UploadController(UploadWindow uploadWindow, UploadControllerParameters uploadControllerParameters)
        {
            _uploadWindow = uploadWindow;
            // The list is disposed when the window closes, so no record can be read from it after
            // that.
            _uploadWindow.Closed += (o, e) => _fileUploadModelList.Dispose();
            _uploadWindow.CancelAll += CancelAllUploadTasks;           
            _uploadControllerModel = new UploadControllerModel();
            _uploadControllerModel.Parameters = uploadControllerParameters;
            _reportController = new StringBuilder();
            _uploadFinishedController = new UploadFinishedController(uploadWindow,
                                                                     _uploadControllerModel.Parameters.FileUploadApi,
                                                                     _reportController,
                                                                     _uploadControllerModel.Parameters.RetryUploadAfter);
            _fileUploadTaskController = new FileUploadTasksController(uploadControllerParameters.MaxNumberOfFileUploads);
            _uploadWindow.MaxNumberOfErroredControlsOnDisplay = uploadControllerParameters.MaxNumberOfErroredUploadsToKeepOnUI;

            // The folder is created when absent, so the DiskList constructed below is given an
            // existing directory.
            var dataFolder = @"C:\ProgramData\Dalradex\Client\Bulk Uploader";
            if (!Directory.Exists(dataFolder))
            {
                Directory.CreateDirectory(dataFolder);
            }
            _fileUploadModelList = new DiskList<FileUploadModel>(dataFolder); 
        }      

        public void Upload(string[] localPaths, string serverPath)
        {
            // Listing runs off the calling thread, and the window methods called here marshal to
            // the UI thread themselves.
            Task.Run(() =>
            {
                _uploadWindow.FilesAreBeingLoaded();
                var createFileUploadStructure = new CreateFileUploadStructure(_uploadControllerModel.Parameters.UploadBufferSize,
                                                                              _uploadControllerModel.Parameters.NumberOfUploadThreads);
                var uploadSizeResult = createFileUploadStructure.GetFileUploadStructure(localPaths, serverPath, _fileUploadModelList);
                _uploadControllerModel.TotalFilesToUpload = uploadSizeResult.Item1;
                var totalUploadFileSize = uploadSizeResult.Item2;
                // SetMode receives the file count before any upload starts.
                _uploadFinishedController.SetMode(uploadSizeResult.Item1);
                //reset the disklist after the file uploads are created and put into the file list, so reading starts from the first record.
                _fileUploadModelList.Reset();
                // Example: with 20 controls allowed and 5 concurrent uploads, records 0 to 19 get
                // controls and tasks. Records 0 to 4 are executed here, and the rest are only
                // added to the task controller. The loop stops early when the list runs out.
                for (int i = 0; i < _uploadControllerModel.Parameters.MaxUserControlsOnWindow; i++)
                {
                    if (!CreateFileUpload(out var fileUploadTask))
                    {
                        break;
                    }
                    if (i < _uploadControllerModel.Parameters.MaxNumberOfFileUploads)
                    {
                        fileUploadTask.Execute();
                    }
                }
                _uploadWindow.FilesAreLoaded();
                // RemainingFilesToUpload is read after TotalFilesToUpload was set, and the overall
                // bar starts at 0 percent.
                _uploadWindow.Initialize(0, _uploadControllerModel.RemainingFilesToUpload, _uploadControllerModel.TotalFilesToUpload, totalUploadFileSize.SizeSuffix(1));
            });            
        }

        private void CancelAllUploadTasks()
        {
            // Any exception ends the steps in this try early, but the finally block still deletes
            // all tasks and closes the window.
            try
            {
                _uploadFinishedController.CancelAll();
                _fileUploadTaskController.CancelAllUploadTasks();
                _uploadWindow.RemoveAllErroredControls();
                //unless there are a lot of files, log the remaining files as canceled.
                if (!_uploadFinishedController.lotOfFiles)
                {
                    _uploadFinishedController.LogFilesAsCanceled(_fileUploadModelList);
                }                
            }
            catch (Exception)
            {                
                return;
            }
            finally
            {
                _fileUploadTaskController.DeleteAllUploadTasks();
                _uploadWindow.Close();
            }
        }

        /// <summary>
        /// Associated when a file is retried by the user on the UI
        /// </summary>        
        /// <param name="fileUploadControl"></param>
        /// <param name="fileUploadModel"></param>
        private void FileUploadControl_RetryClicked(FileUploadControl fileUploadControl, FileUploadModel fileUploadModel)
        {
            var fileUploadTask = CreateFileUploadTask(fileUploadModel, fileUploadControl);
            // Passing true lowers TotalFilesUploaded by one, so the retried file is counted as not
            // yet uploaded before its new task runs.
            UpdateProgress(true);
            _fileUploadTaskController.ExecuteTask(fileUploadTask.FileUploadTaskModel.FileUploadModel);
        }

        /// <summary>
        /// Static, so finish events from every task of every controller instance are handled one at
        /// a time.
        /// </summary>
        private static object _uploadTaskFinishedLock = new object();
        private void FileUploadTask_UploadFinished(object sender, FileUploadTaskFinishedEventArgs e)
        {
            lock (_uploadTaskFinishedLock)
            {
                var uploadFinishedResult = _uploadFinishedController.Execute(sender, e);
                if (uploadFinishedResult.StartNewUpload)
                {
                    UpdateProgress(false);
                    // A new control and upload are started only when the task controller still
                    // held this task.
                    if (_fileUploadTaskController.RemoveFileUploadTask(e.FileUploadModel))
                    {
                        if (uploadFinishedResult.RemoveControl)
                        {
                            _uploadWindow.RemoveFileUploadControl(e.FileUploadModel);
                        }
                        StartNewUpload();
                    }
                }
                else if (e.CancelAllUploads && !_uploadWindow.SessionIsExpired)
                {
                    _uploadWindow.Dispatcher.Invoke(() =>
                    {
                        _uploadWindow.SessionIsExpired = true;
                        CancelAllUploadTasks();
                    });
                }
                uploadFinishedResult = null;
            }
        }

        private void StartNewUpload()
        {
            // The result is ignored, so StartNextUpload is called even when the list had no more
            // records.
            CreateFileUpload(out var fileUploadTask);
            _fileUploadTaskController.StartNextUpload();
        }

        private static object _createFileUploadLock = new object();
        private bool CreateFileUpload(out FileUploadTask fileUploadTask)
        {
            // Static lock, so concurrent callers read the next record and wire its control one at
            // a time.
            lock (_createFileUploadLock)
            {
                fileUploadTask = null;
                // Returns false once the list is exhausted, leaving fileUploadTask null.
                if (_fileUploadModelList.GetNext(out FileUploadModel fileUploadModel))
                {
                    var fileUploadControl = _uploadWindow.AddFileUploadControl(fileUploadModel);
                    fileUploadModel.RelativeFilePathChanged += fileUploadControl.SetFilePath;
                    fileUploadControl.RetryClicked += FileUploadControl_RetryClicked;
                    fileUploadControl.CancelClicked += _fileUploadTaskController.CancelUploadTask;
                    fileUploadTask = CreateFileUploadTask(fileUploadModel, fileUploadControl);
                    return true;
                }
                return false;
            }
        }

        internal void GenerateReport()
        {
            _uploadFinishedController.Log();
        }

        /// <summary>
        /// Used both for new records and for retries. Each call registers a new task with the
        /// controller, hooks its progress to the control and hooks its finish to the shared
        /// handler.
        /// </summary>
        private FileUploadTask CreateFileUploadTask(FileUploadModel fileUploadModel, FileUploadControl fileUploadControl)
        {
            var fileUploadTaskModel = new FileUploadTaskModel(_uploadControllerModel.Parameters.FileUploadApi,
                                                              fileUploadModel,
                                                              _uploadControllerModel.Parameters.ServerConfiguration,
                                                              _uploadControllerModel.Parameters.FileConflictResolver
                                                              );
            var fileUploadTask = _fileUploadTaskController.AddFileUploadTask(fileUploadTaskModel);
            fileUploadTask.ProgressChanged += fileUploadControl.SetProgress;
            fileUploadTask.UploadFinished += FileUploadTask_UploadFinished;
            return fileUploadTask;
        }

        private void UpdateProgress(bool incrementTasks)
        {
            // True lowers the uploaded count, as on retry, and false raises it, as after a
            // finished task. The window then gets the model's derived percent and remaining count.
            if (incrementTasks)
            {
                _uploadControllerModel.TotalFilesUploaded--;
            }
            else
            {
                _uploadControllerModel.TotalFilesUploaded++;                
            }
            _uploadWindow.SetOverallProgress((int)_uploadControllerModel.Percent, _uploadControllerModel.RemainingFilesToUpload, _uploadControllerModel.TotalFilesToUpload);
        }



    }
}
