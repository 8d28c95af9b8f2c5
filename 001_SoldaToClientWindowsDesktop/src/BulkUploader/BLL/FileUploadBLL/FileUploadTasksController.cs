/*
 * Keeps the file upload tasks keyed by their FileUploadModel.Id and starts them while fewer than a
 * set maximum have started. A task counts as working from its first Execute until it is removed,
 * because IsStarted is never cleared. So callers must remove finished tasks to free a slot.
 * Cancelling and removing are separate steps.
 */
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL
{
    public class FileUploadTasksController
    {
        #region Private Declarations
        int _maxNumberOfConcurrentFileUploads;
        /// <summary>
        /// Keyed by FileUploadModel.Id; a lookup for a missing Id yields a default pair whose Value
        /// is null.
        /// </summary>
        ConcurrentDictionary<int, FileUploadTask> _fileUploadTaskList;
        #endregion

        #region Public Api
        public FileUploadTasksController(int maxNumberOfConcurrentFileUploads)
        {
            _maxNumberOfConcurrentFileUploads = maxNumberOfConcurrentFileUploads;
            _fileUploadTaskList = new ConcurrentDictionary<int, FileUploadTask>();
        }

        public ICollection<FileUploadTask> UploadTasks
        {
            get
            {
                return _fileUploadTaskList.Values;
            }
        }

        /// <summary>
        /// Counts tasks ever started, finished ones included, until they are removed from the
        /// dictionary.
        /// </summary>
        public int GetTotalWorkingTasks
        {
            get
            {
                var taskList = _fileUploadTaskList.Values.Where(x => x.IsStarted);
                var taskCount = taskList.Count();
                return taskCount;
            }
        }

        /// <summary>
        /// Gets a file upload task
        /// </summary>
        /// <param name="fileUploadModel"></param>
        /// <returns></returns>
        public FileUploadTask GetFileUploadTask(FileUploadModel fileUploadModel)
        {
            return _fileUploadTaskList.FirstOrDefault(x => x.Key == fileUploadModel.Id).Value;
        }

        public FileUploadTask GetNextTaskForUpload()
        {
            // Picks the lowest Id that has not started, or null when every task has started.
            return _fileUploadTaskList.OrderBy(x => x.Key).FirstOrDefault(x => x.Value.IsStarted == false).Value;
        }

        public void CancelUploadTask(FileUploadModel fileUploadModel)
        {
            lock (cancelUploadTaskLock)
            {
                var fileUploadTask = _fileUploadTaskList.FirstOrDefault(x => x.Key == fileUploadModel.Id).Value;
                if (fileUploadTask != null)
                {
                    fileUploadTask.Cancel();
                }
            }
        }

        /// <summary>
        /// Suppresses UploadFinished before cancelling, so neither a running nor a waiting task
        /// reports its end; this loop does not take cancelUploadTaskLock.
        /// </summary>
        public void CancelAllUploadTasks()
        {
            foreach (var uploadTask in _fileUploadTaskList.Values)
            {
                uploadTask.RaiseUploadFinishedEvent = false;
                uploadTask.Cancel();
            }
        }

        /// <summary>
        /// Drops all entries without cancelling them; running uploads continue.
        /// </summary>
        public void DeleteAllUploadTasks()
        {
            _fileUploadTaskList.Clear();
        }

        /// <summary>
        /// Picks the next file upload task for upload based on the max number of concurrent tasks allowed.
        /// </summary>
        public void StartNextUpload()
        {
            // Each Execute sets IsStarted before returning, so the count grows every pass and the
            // loop ends at the limit or when nothing is left to start.
            while (GetTotalWorkingTasks < _maxNumberOfConcurrentFileUploads)
            {
                var fileUploadTask = GetNextTaskForUpload();
                if (fileUploadTask == null)
                {
                    break;
                }

                fileUploadTask.Execute();
            }
        }

        /// <summary>
        /// Executes the task separatey
        /// </summary>
        /// <param name="fileUploadModel"></param>
        public void ExecuteTask(FileUploadModel fileUploadModel)
        {
            var fileUploadTask = _fileUploadTaskList.FirstOrDefault(x => x.Key == fileUploadModel.Id).Value;
            // IsStarted is not checked, so this can also run a task that has already been started
            // once.
            if (GetTotalWorkingTasks < _maxNumberOfConcurrentFileUploads)
            {
                fileUploadTask.Execute();
            }
        }

        public FileUploadTask AddFileUploadTask(FileUploadTaskModel fileUploadTaskModel)
        {
            var fileUploadtask = new FileUploadTask(fileUploadTaskModel);
            // If the Id is already present, TryAdd keeps the existing entry and the task returned
            // here is not tracked.
            _fileUploadTaskList.TryAdd(fileUploadTaskModel.FileUploadModel.Id, fileUploadtask);

            return fileUploadtask;

        }

        public bool RemoveFileUploadTask(FileUploadModel fileUploadModel)
        {
            FileUploadTask fileUploadTask = null;
            return _fileUploadTaskList.TryRemove(fileUploadModel.Id, out fileUploadTask);
        }

        #endregion

        /// <summary>
        /// Static, so cancellations through CancelUploadTask are serialized across all controller
        /// instances.
        /// </summary>
        private static object cancelUploadTaskLock = new object();
    }
}
