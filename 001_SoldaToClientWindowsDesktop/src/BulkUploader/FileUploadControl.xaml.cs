using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models;
using SoldaTo.Client.Windows.Desktop.Utils;
using SoldaTo.Client.Windows.Desktop.Windows;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader
{
    /// <summary>
    /// Interaction logic for FileUploadControl.xaml
    /// Implements IDisposable to properly clean up resources and prevent memory leaks
    /// </summary>
    public partial class FileUploadControl : UserControl, IDisposable
    {
        #region Private Fields
        private SolidColorBrush originalBackgroundBrush;
        private SolidColorBrush redSolidColorBrush = new SolidColorBrush(Color.FromRgb(230, 36, 52));
        private SolidColorBrush blueSolidColorBrush = new SolidColorBrush(Color.FromRgb(0, 128, 203));
        private SolidColorBrush whiteSolidColorBrush = new SolidColorBrush(Colors.White);
        private SolidColorBrush blackSolidColorBrush = new SolidColorBrush(Colors.Black);
        private string _errorMessage = string.Empty;

        private FileUploadModel _fileUploadModel;
        private string _localFilePath;
        private bool _disposed = false;
        #endregion

        #region Constructor and Dispose Pattern
        public FileUploadControl(FileUploadModel fileUploadModel)
        {
            InitializeComponent();
            _fileUploadModel = fileUploadModel;
            // Throws InvalidCastException if Background is set to a brush that is not a
            // SolidColorBrush. A null Background stays null, and restoring it clears the grid's
            // background.
            this.originalBackgroundBrush = (SolidColorBrush)this.Background;
        }

        /// <summary>
        /// Implements IDisposable pattern to properly clean up resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second call returns here, so the cleanup runs only once.
            if (_disposed)
                return;

            if (disposing)
            {
                // Clean up managed resources
                originalBackgroundBrush = null;
                redSolidColorBrush = null;
                blueSolidColorBrush = null;
                whiteSolidColorBrush = null;
                blackSolidColorBrush = null;
                
                // Clear events
                CancelClicked = null;
                // Dropping subscribers means no handler runs from this control after disposal, and
                // the control no longer keeps those handlers' targets alive.
                RetryClicked = null;
                
                // Clear data model
                _fileUploadModel = null;
                
                // Clear image resources
                var bitmapImage = imgIcon.Source as BitmapImage;
                // Only a BitmapImage's stream is disposed here. Any other icon source type is just
                // detached.
                if (bitmapImage != null)
                {
                    bitmapImage.StreamSource?.Dispose();
                }
                imgIcon.Source = null;
            }

            _disposed = true;
        }
        #endregion

        #region Delegates and Events
        public event Action<FileUploadModel> CancelClicked;
        public event Action<FileUploadControl, FileUploadModel> RetryClicked;
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the file upload model associated with this control
        /// </summary>
        public FileUploadModel FileUploadModel => _fileUploadModel;

        /// <summary>
        /// Gets or sets the display name of the file being uploaded
        /// </summary>
        public string FileName
        {
            get => txtFileName.Text;
            set => txtFileName.Text = value;
        }

        /// <summary>
        /// Gets or sets the formatted size string of the file
        /// </summary>
        public string FileSize
        {
            // Throws if read before a size has been set, because lblSize.Content starts as null.
            get => lblSize.Content.ToString();
            set => lblSize.Content = value;
        }

        /// <summary>
        /// Gets the current progress text displayed
        /// </summary>
        public string Text => txtPercent.Text;

        /// <summary>
        /// Gets or sets the local file path and loads the corresponding file icon
        /// </summary>
        public string LocalFilePath
        {
            get => _localFilePath;
            set
            {
                _localFilePath = value;
                // Extract and display the actual file icon from the file
                imgIcon.Source = IconUtils.ExtractIconFromFile(Path.GetFullPath(_localFilePath));
            }
        }
        #endregion

        #region Button click control
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button stops repeated clicks from raising CancelClicked more than once
            // for the same upload.
            this.btnCancel.IsEnabled = false;
            CancelClicked?.Invoke(_fileUploadModel);
        }

        private void btnRetry_Click(object sender, RoutedEventArgs e)
        {
            // The row is reset to the pending look before RetryClicked is raised. A handler can
            // then report progress or an error straight away without fighting this reset.
            this.mainGrid.Background = originalBackgroundBrush;
            this.txtFileName.Foreground = blackSolidColorBrush;
            this.txtPercent.Text = "Pending";
            this.txtPercent.Foreground = blackSolidColorBrush;

            this.progressBar.Value = 0;

            this.btnRetry.Visibility = Visibility.Hidden;
            this.btnCancel.Visibility = Visibility.Visible;
            RetryClicked?.Invoke(this, _fileUploadModel);
        }

        /// <summary>
        /// Sets the control to show retry state
        /// </summary>
        internal void SetRetry()
        {
            // SetError hides both buttons, so the retry button appears only when this is called
            // afterwards.
            this.btnCancel.Visibility = Visibility.Hidden;
            this.btnRetry.Visibility = Visibility.Visible;
        }
        #endregion

        #region External methods

        /// <summary>
        /// Updates the upload progress display
        /// </summary>
        /// <param name="value">Upload progress percentage (0-100)</param>
        public void SetProgress(int value)
        {
            // Invoke lets worker threads report progress. It is synchronous, so the caller waits
            // until the UI thread has applied the update.
            this.progressBar.Dispatcher.Invoke(() =>
            {
                this.mainGrid.Background = originalBackgroundBrush;
                this.txtFileName.Foreground = blackSolidColorBrush;
                this.txtPercent.Foreground = blackSolidColorBrush;
                this.btnRetry.Visibility = Visibility.Hidden;
                this.btnCancel.Visibility = Visibility.Visible;
                // The value is not clamped. The ProgressBar limits the bar to 0–100, but the text
                // shows the raw number, so 120 gives a full bar and "120%".
                this.progressBar.Value = value;
                this.txtPercent.Text = $"{value}%";
            });
        }

        public void SetFilePath(string filePath)
        {
            txtFileName.Dispatcher.Invoke(new Action(() =>
            {
                txtFileName.Text = filePath;
            }));
        }

        /// <summary>
        /// Displays error state with appropriate styling and message
        /// </summary>
        /// <param name="errorMessage">Detailed error message shown on click</param>
        /// <param name="displayMessage">Short message to display in the progress area</param>
        public void SetError(string errorMessage, string displayMessage)
        {
            // This method and SetRetry touch controls directly, without the dispatcher, so they
            // must be called on the UI thread.
            _errorMessage = errorMessage;
            this.mainGrid.Background = this.blueSolidColorBrush;
            this.txtFileName.Foreground = this.whiteSolidColorBrush;
            this.txtPercent.Foreground = this.redSolidColorBrush;
            this.txtPercent.Text = displayMessage;
            this.txtPercent.TextDecorations = TextDecorations.Underline;

            this.btnCancel.Visibility = Visibility.Hidden;
            this.btnRetry.Visibility = Visibility.Hidden;
        }
        #endregion

        #region Create control from file upload model
        public static FileUploadControl Create(FileUploadModel fileUploadModel)
        {
            var fileUploadControl = new FileUploadControl(fileUploadModel);
            // The row shows the relative path, while the icon is taken from the local path.
            fileUploadControl.FileName = fileUploadModel.RelativeFilePath;
            fileUploadControl.FileSize = fileUploadModel.FileSizeString;
            fileUploadControl.LocalFilePath = fileUploadModel.LocalFilePath;
            return fileUploadControl;
        }
        #endregion

        #region Event Click

        /// <summary>
        /// Shows error message when clicking on error text
        /// </summary>
        private void txtPercent_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Before SetError has run the message is empty, so clicking the text during normal
            // progress does nothing.
            if (!string.IsNullOrEmpty(_errorMessage))
            {
                var messageBox = new MessageBoxWpf
                {
                    Message = _errorMessage,
                    MessageWindowIcon = MessageBoxWpf.SHSTOCKICONID.SIID_ERROR
                };
                messageBox.ShowDialog();
            }
        }
        #endregion
    }
}
