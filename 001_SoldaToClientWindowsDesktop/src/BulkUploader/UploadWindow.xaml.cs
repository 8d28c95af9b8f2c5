/*
 * Shows one control per file being uploaded, plus an overall progress bar and a Cancel button.
 * Every public method does its work through Dispatcher.Invoke, so the upload controller can call
 * them from background threads and wait for them. _fileUploadControlsList mirrors the panel's
 * children, and controls are located by their model's Id. A control whose Text is "Upload failed"
 * counts as errored, and the oldest errored control is dropped once their number passes a limit.
 * Some removals close the window when the panel becomes empty.
 */
using FontAwesome.WPF;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models;
using SoldaTo.Client.Windows.Desktop.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader
{
    /// <summary>
    /// Interaction logic for UploadWindow.xaml
    /// </summary>
    public partial class UploadWindow : Window
    {
        /// <summary>
        /// Kept in step with uploadPanel.Children: every add and remove touches both, and lookups
        /// search only this list.
        /// </summary>
        List<FileUploadControl> _fileUploadControlsList;
        /// <summary>
        /// Null means no limit on the number of failed controls kept on screen.
        /// </summary>
        int? maxNumberOfErroredControlsOnDisplay;     
        MainUploadWindow _mainUploadWindow;

        public int? MaxNumberOfErroredControlsOnDisplay { set => maxNumberOfErroredControlsOnDisplay = value; }
        /// <summary>
        /// Stored on the main window, so the flag is shared beyond this window.
        /// </summary>
        public bool SessionIsExpired { get { return _mainUploadWindow.SessionIsExpired; } set { _mainUploadWindow.SessionIsExpired = value; } }

        public UploadWindow(MainUploadWindow mainUploadWindow)
        {
            InitializeComponent();
            _mainUploadWindow = mainUploadWindow;
            _fileUploadControlsList = new List<FileUploadControl>();
        }

        /// <summary>
        /// Raised by the Cancel button, and UploadController subscribes to it to cancel the whole
        /// session.
        /// </summary>
        public event Action CancelAll;

        public void Initialize(int percent, int totalFilesRemaingin, int totalNumberOfFiles, string totalUploadSize)
        {
            uploadPanel.Dispatcher.Invoke(() =>
            {
                txtTotalUpload.Text = totalUploadSize;
                totalProgressBar.Value = percent;
                txtTotalInfo.Text = $"Items remaining {totalFilesRemaingin} of {totalNumberOfFiles}";
            });
        }

        /// <summary>
        /// Adds a new File Control to the window for a new file upload
        /// </summary>
        /// <param name="fileUploadModel">The file upload model that is going to be uploaded</param>
        public FileUploadControl AddFileUploadControl(FileUploadModel fileUploadModel)
        {
            // Invoke blocks until the UI thread has built the control, so the background caller
            // gets it back to wire its events.
            return uploadPanel.Dispatcher.Invoke(() =>
            {
                var uc = FileUploadControl.Create(fileUploadModel);
                _fileUploadControlsList.Add(uc);
                uploadPanel.Children.Add(uc);
                return uc;
            });            
        }
        /// <summary>
        /// Removes a File Control for a file that completed upload or which errored if the user chosen this option.
        /// </summary>
        /// <param name="fileUploadModel"></param>
        public void RemoveFileUploadControl(FileUploadModel fileUploadModel)
        {
            uploadPanel.Dispatcher.Invoke(() =>
            {
                var uc = _fileUploadControlsList.FirstOrDefault(x => x.FileUploadModel.Id == fileUploadModel.Id);
                if (uc != null)
                {
                    uploadPanel.Children.Remove(uc);
                    _fileUploadControlsList.Remove(uc);
                    uc.Dispose();
                    uc = null;
                    
                }
                // Runs even when no control matched, so an empty panel always closes the window
                // here.
                if(uploadPanel.Children.Count == 0)
                {
                    Close();
                }
            });
        }

        /// <summary>
        /// Sets an error message for a file that failed to upload
        /// </summary>
        /// <param name="fileUploadModel"></param>
        /// <param name="errorMessage"></param>
        public void SetErrorFileUploadControl(FileUploadModel fileUploadModel, string errorMessage, string displayMessage)
        {
            uploadPanel.Dispatcher.Invoke(() =>
            {
                var uc = _fileUploadControlsList.FirstOrDefault(x => x.FileUploadModel.Id == fileUploadModel.Id);
                if (uc != null)
                {                                       
                    uc.SetError(errorMessage, displayMessage);
                    // Only this display message gets the retry button, and other errors are shown
                    // without it.
                    if (displayMessage == "Upload failed")
                    {
                        uc.SetRetry();
                    }
                }
                if (maxNumberOfErroredControlsOnDisplay.HasValue)
                {
                    var erroredControls = _fileUploadControlsList.Where(x => x.Text == "Upload failed").ToList();
                    // Example: with a limit of 3 and failed controls with Ids 2, 5, 7 and 9, the
                    // count of 4 is over the limit, so Id 2, the oldest, is removed. At most one
                    // control is removed per call.
                    if ((erroredControls.Count) > maxNumberOfErroredControlsOnDisplay)
                    {
                        var minControlId = erroredControls.Min(x => x.FileUploadModel.Id);
                        var ucToRemove = erroredControls.FirstOrDefault(x => x.FileUploadModel.Id == minControlId);
                        uploadPanel.Children.Remove(ucToRemove);
                        _fileUploadControlsList.Remove(ucToRemove);
                        ucToRemove.Dispose();
                        ucToRemove = null;
                    }

                    if (uploadPanel.Children.Count == 0)
                    {
                        Close();
                    }
                }
            });
            
        }

        internal void RemoveAllErroredControls()
        {
            uploadPanel.Dispatcher.Invoke(() => {
                // ToList takes a snapshot, so removing from _fileUploadControlsList inside the
                // loop does not alter the sequence being enumerated.
                var erroredControls = _fileUploadControlsList.Where(x => x.Text == "Upload failed").ToList();
                foreach (var control in erroredControls)
                {
                    uploadPanel.Children.Remove(control);
                    _fileUploadControlsList.Remove(control);
                    control.Dispose();
                }
                erroredControls.Clear();
            });
        }

        public void SetRetryFileUploadControl(FileUploadModel fileUploadModel)
        {
            uploadPanel.Dispatcher.Invoke(() =>
            {
                var uc = _fileUploadControlsList.FirstOrDefault(x => x.FileUploadModel.Id == fileUploadModel.Id);
                if (uc != null)
                {
                    uc.SetRetry();
                }
            });
        }

        public int GetTotalNumberOfActiveUploadControls()
        {
            return uploadPanel.Dispatcher.Invoke(()=> {
                // Failed controls are left out, so the count covers only controls that are not in
                // the failed state.
                return _fileUploadControlsList.Count(x => x.Text != "Upload failed");
            });
        }

        public void UploadTaskFinished(FileUploadModel fileUploadModel, string errorMessage, string displayMessage)
        {            
            uploadPanel.Dispatcher.Invoke(() =>
            {
                var uc = _fileUploadControlsList.FirstOrDefault(x => x.FileUploadModel.Id == fileUploadModel.Id);
                // An empty or null message means success, so the control is removed; otherwise the
                // control stays and shows the error. A model with no control is skipped.
                if (uc == null)
                {
                    return;
                }
                // Unlike RemoveFileUploadControl, emptying the panel here does not close the
                // window.
                if (String.IsNullOrEmpty(errorMessage))
                {                    
                    uploadPanel.Children.Remove(uc);
                    _fileUploadControlsList.Remove(uc);
                    uc.Dispose();
                    uc = null;                       
                }
                else
                {                   
                    uc.SetError(errorMessage, displayMessage);                    
                }
            });            
        }

        public void SetOverallProgress(int percent, int totalFilesRemaingin, int totalNumberOfFiles)
        {
            totalProgressBar.Dispatcher.Invoke(() =>
            {
                totalProgressBar.Value = percent;
                txtTotalInfo.Text = $"Items remaining {totalFilesRemaingin} of {totalNumberOfFiles}"; ;
            });
        }

        public void FilesAreBeingLoaded()
        {
            // Cancel is hidden while the file listing runs and is shown again by FilesAreLoaded.
            totalProgressBar.Dispatcher.Invoke(() =>
            {
                spinner.Visibility = Visibility.Visible;
                btnCancel.Visibility = Visibility.Hidden;
                txtTotalInfo.Text = "Getting listing of files, please wait";
            });
        }

        public void FilesAreLoaded()
        {
            totalProgressBar.Dispatcher.Invoke(() =>
            {
                spinner.Visibility = Visibility.Hidden;
                btnCancel.Visibility = Visibility.Visible;
                txtTotalInfo.Text = string.Empty;
            });
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            this.HideMinimizeAndMaximizeButtons();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CancelAll?.Invoke();
        }

        internal void CancelUploadTask(FileUploadModel fileUploadModel)
        {
            uploadPanel.Dispatcher.Invoke(() =>
            {
                // Matches by model reference rather than by Id, unlike the other lookups in this
                // window.
                var uc = _fileUploadControlsList.FirstOrDefault(x => x.FileUploadModel == fileUploadModel);
                uploadPanel.Children.Remove(uc);
                _fileUploadControlsList.Remove(uc);
                uc.Dispose();
                uc = null;
            });
        }
    }

}
