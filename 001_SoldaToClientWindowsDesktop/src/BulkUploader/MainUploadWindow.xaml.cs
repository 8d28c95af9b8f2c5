/*
 * A bulk-upload dialog collects local folder paths and a server destination, checks with
 * IFileUploadApi that the destination exists, then starts an UploadController whose progress is
 * shown in an UploadWindow. ServerExplorerWindow is a modal tree of server folders loaded on
 * demand, and its SelectedPath is parsed by the main window into the destination text plus a
 * drive-letter path. When the UploadWindow closes, that handler raises a notification, refreshes
 * the shell view of the drive-letter path, closes the main window and opens UploadReportWindow
 * with the generated report. The report window can save its text to a chosen .csv file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using AlviZa.LogServiceBLL;
using AlviZa.MwdServerBLL;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileConflictResolverBLL;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadServerApiBLL;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS.Shell;
using SoldaTo.Client.Windows.Desktop.Utils;
using File = System.IO.File;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader
{
    /// <summary>
    /// Interaction logic for MainUploadWindow.xaml
    /// </summary>
    public partial class MainUploadWindow : Window
    {

        /// <summary>
        /// Created anew on each successful upload start; the UploadWindow Closed handler reads it
        /// to build the report, so it must be assigned before that window closes.
        /// </summary>
        UploadController _uploadController;

        IFileUploadApi _fileUploadApi;
        public IFileUploadApi FileUploadApi
        {
            get { return _fileUploadApi; }
            set { _fileUploadApi = value; }
        }

        private MwdServerConfig2 _serverConfig;
        public MwdServerConfig2 ServerConfig
        {
            get => _serverConfig;
            set => _serverConfig = value;
        }

        private IApplicationController _applicationController;

        /// <summary>
        /// Megabytes, not bytes: btnUpload_Click multiplies by 1048576, so a value of 4 becomes a
        /// 4194304-byte buffer.
        /// </summary>
        public int UploadBufferSize;

        public int NumberOfUploadThreads;

        /// <summary>
        /// Items added through these helpers are later read with OfType&lt;string&gt;, so only
        /// string entries reach the upload.
        /// </summary>
        public void ClearUpload() => lstPaths.Items.Clear();
        public void AddLocalPath(string filePath) => lstPaths.Items.Add(filePath);
        public bool SessionIsExpired { get; set; }

        public string ServerFilePath
        {
            get => this.txtServerPath.Text;
            set => this.txtServerPath.Text = value;
        }

        public bool UseCustomLoginProvider { get; }

        
        /// <summary>
        /// Only this constructor can set UseCustomLoginProvider. The server upload path goes
        /// straight into the text box, where ServerFilePath and btnUpload_Click read it.
        /// </summary>
        public MainUploadWindow(IFileUploadApi fileUploadApi, MwdServerConfig2 serverConfig, IApplicationController applicationController, string serverUploadPath, int uploadBufferSize, int numberOfUploadThreads, bool useCustomLoginProvider)
        {
            InitializeComponent();
            _fileUploadApi = fileUploadApi;
            _serverConfig = serverConfig;
            this._applicationController = applicationController;
            txtServerPath.Text = serverUploadPath;
            UploadBufferSize = uploadBufferSize;
            NumberOfUploadThreads = numberOfUploadThreads;
            UseCustomLoginProvider = useCustomLoginProvider;
        }


        /// <summary>
        /// A confirmed choice replaces the whole list with the single chosen folder; cancelling
        /// leaves the list as it was.
        /// </summary>
        private void btnLocalBrowser_Click(object sender, RoutedEventArgs e)
        {
            using (var fbd = new FolderBrowserDialog())
            {
                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    lstPaths.Items.Clear();
                    lstPaths.Items.Add(fbd.SelectedPath);
                }
            }
        }

        /// <summary>
        /// Filled only by a successful server browse; while it is null or empty the post-upload
        /// shell directory-change notification is skipped.
        /// </summary>
        string _serverDriveLetterPath;
        private void btnServerBrowser_Click(object sender, RoutedEventArgs e)
        {
            
            ServerExplorerWindow serverExplorerWindow=new ServerExplorerWindow(_fileUploadApi);

            if (serverExplorerWindow.ShowDialog() is true && serverExplorerWindow.SelectedPath != null)
            {
                // Example: SelectedPath "Z: (Docs)\Reports" gives DriveLetter "Z:", ShareName
                // "Docs" and SubPath "\Reports". SubPath's ".*" runs to the end of the string, so
                // Replace rewrites everything from the drive letter on. A path that does not match
                // leaves the text box and drive path unchanged.
                var regex = new Regex(@"(?<DriveLetter>[A-Za-z]:) \((?<ShareName>[^)]*)\)(?<SubPath>.*)");
                var match = regex.Match(serverExplorerWindow.SelectedPath);
                if (match.Success)
                {
                    var shareName = match.Groups["ShareName"].Value;

                    // For the "MWD" share only the sub-path is kept, e.g. "\Reports"; any other
                    // share keeps its name in front, giving "Docs\Reports".
                    if (shareName == "MWD")
                    {
                        this.txtServerPath.Text = regex.Replace(serverExplorerWindow.SelectedPath, match.Groups["SubPath"]?.Value);
                    }
                    else
                    {
                        this.txtServerPath.Text = regex.Replace(serverExplorerWindow.SelectedPath, shareName + match.Groups["SubPath"]?.Value);
                    }

                    // Keeps the drive-letter form, e.g. "Z:\Reports", which
                    // ShellFunctions.NotifyDirectoryChanged is given after the upload.
                    this._serverDriveLetterPath=match.Groups["DriveLetter"]?.Value + match.Groups["SubPath"]?.Value;
                }
            }
        }

        /// <summary>
        /// Checks the radio buttons in order (overwrite, skip, keep both) and returns the first
        /// match; with none checked it returns null.
        /// </summary>
        private IFileConflictResolver GetConflictResolver()
        {
            IFileConflictResolver resolver = null;

            if (rbtOverwrite.IsChecked.Value)
                resolver = new OverwriteAndReplaceFileConflictResolver(_fileUploadApi);
            else if (rbtSkip.IsChecked.Value)
                resolver = new SkipExistingFileConflictResolver(_fileUploadApi);
            else if (rbtKeepBoth.IsChecked.Value)
                resolver = new KeepBothFileConflictResolver(_fileUploadApi);

            return resolver;
        }

        private void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            // Either an empty local list or a blank server path stops here before any server call.
            if (lstPaths.Items.Count == 0 ||
                string.IsNullOrWhiteSpace(txtServerPath.Text))
            {
                System.Windows.MessageBox.Show("Server and Local path must be valid paths", "Info",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return;
            }

            string path = txtServerPath.Text;
            bool exist = false;

            bool sessionExpired = false;

            bool serverSupportsDirectUpload = false;

            string providerType = string.Empty;

            try
            {
                // Besides checking existence, this call supplies the provider type and the
                // direct-upload flag that feed the ServerConfigurationModel below.
                exist = _fileUploadApi.DirectoryExists(path, out providerType,out serverSupportsDirectUpload);
            }
            catch (Exception ex)
            {
                // Any failure counts as "doesn't exist". Only an inner exception whose message
                // contains "Session is expired" also closes the window after the message box.
                if (ex.InnerException?.Message?.Contains("Session is expired") == true)
                    sessionExpired = true;
                exist = false;
            }

            if (!exist)
            {
                System.Windows.MessageBox.Show("Server Directory " + path + " doesn't exist. Please choose another path", "Info",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);

                if (sessionExpired)
                    this.Close();
            }
            else
            {
                
                UploadWindow uploadWindow = new UploadWindow(this);
                // The handler is attached before Show and runs only when the upload window closes.
                // It closes this window before opening the report, and relies on _uploadController
                // assigned further down in this method.
                uploadWindow.Closed += (object o, EventArgs eClosed) =>
                {
                    _applicationController.ShowNotification(VirtualDriveEventArgs.Create("Bulk uploader is finished", VirtualDriveEventType.Success));
                    if (!string.IsNullOrEmpty(_serverDriveLetterPath))
                    {
                        ShellFunctions.NotifyDirectoryChanged(this._serverDriveLetterPath);
                    }

                    Close();

                    var report = new UploadReportWindow();
                    _uploadController.GenerateReport();
                    report.Text = _uploadController.ReportController.ToString();
                    report.Show();
                };
                uploadWindow.Show();

                // The literal limits (6 controls, 3 concurrent uploads, retry after 5, 3 errored
                // items kept) are fixed here; only the buffer size, thread count, resolver and
                // server settings come from outside.
                var uploadControllerParameters = new UploadControllerParameters
                {
                    MaxUserControlsOnWindow = 6,
                    UploadBufferSize = UploadBufferSize * 1048576,
                    NumberOfUploadThreads = NumberOfUploadThreads,
                    MaxNumberOfFileUploads = 3,
                    RetryUploadAfter = 5,
                    MaxNumberOfErroredUploadsToKeepOnUI = 3,
                    FileConflictResolver = GetConflictResolver(),
                    FileUploadApi = _fileUploadApi,
                    ServerConfiguration = new ServerConfigurationModel()
                    {
                        CanUploadDirectly = serverSupportsDirectUpload,
                        ProviderType = providerType,
                        UseCustomLoginProvider = UseCustomLoginProvider
                    }
                };

                uploadControllerParameters.ServerConfiguration.ApiWriteFile5Enabled = this._serverConfig.ApiWriteFile5Enabled;

                // -1 means "no limit". MaxFileSizeLimit wins over MapDriveClientFileSizeLimit; if
                // both are -1, MaxFileSizeUpload is not set here. Example: 2.5 MB gives
                // Convert.ToInt64(2621440.0) = 2621440 bytes.
                if(this._serverConfig.MaxFileSizeLimit!=-1d)
                    uploadControllerParameters.ServerConfiguration.MaxFileSizeUpload=Convert.ToInt64(this._serverConfig.MaxFileSizeLimit * 1048576);
                else if(this._serverConfig.MapDriveClientFileSizeLimit!=-1d)
                    uploadControllerParameters.ServerConfiguration.MaxFileSizeUpload=Convert.ToInt64(this._serverConfig.MapDriveClientFileSizeLimit * 1048576);

                uploadControllerParameters.ServerConfiguration.BlockedFileTypes = this._serverConfig.blockedFileTypes;
                uploadControllerParameters.ServerConfiguration.AllowedFileTypes = this._serverConfig.allowedFileTypes;

                _uploadController = new UploadController(uploadWindow, uploadControllerParameters);

                var localPaths = lstPaths.Items.OfType<string>().ToArray();
                // The full list of local paths is written only when detailed logging is on.
                if (Log.IsDetailed()) Log.LogInformation($"BulkUploader, Destination: {path}, Files: {(string.Join(", ", localPaths))}");
                _uploadController.Upload(localPaths, path);
                // The window is hidden, not closed, so the Closed handler can still close it and
                // show the report afterwards.
                Visibility = Visibility.Hidden;
            }
        }

        
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            this.HideMinimizeAndMaximizeButtons();
        }

    }

    /// <summary>
    /// Interaction logic for ServerExplorerWindow.xaml
    /// </summary>
    public partial class ServerExplorerWindow : Window
    {
        private IFileUploadApi _fileUploadApi;
        /// <summary>
        /// Each unexpanded tree item gets this null entry as its only child so the expander arrow
        /// is shown; folder_Expanded treats a single child equal to it as "not loaded yet".
        /// </summary>
        private object dummyNode = null;

        public ServerExplorerWindow(IFileUploadApi fileUploadApi)
        {
            InitializeComponent();
            this._fileUploadApi = fileUploadApi;
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            this.HideMinimizeAndMaximizeButtons();
        }

        public string SelectedPath { get; set; }

        /// <summary>
        /// Top-level items are server drives. Tag keeps the full string that GetChildren is later
        /// queried with, and the header is the same text.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            string[] drives = this._fileUploadApi.GetDrives();

            for (int i = 0; i < drives.Length; ++i)
            {
                System.Windows.Controls.TreeViewItem item = new System.Windows.Controls.TreeViewItem();

                item.Header = drives[i];
                item.Tag = drives[i];
                item.FontWeight = FontWeights.Normal;
                item.Items.Add(dummyNode);
                item.Expanded += new RoutedEventHandler(folder_Expanded);
                foldersItem.Items.Add(item);
            }

            this.foldersItem.Items.Refresh();
            this.foldersItem.UpdateLayout();
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        void folder_Expanded(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.TreeViewItem item = (System.Windows.Controls.TreeViewItem)sender;

            // Only the first successful expansion loads children; after that the placeholder is
            // gone and expansion is left to the TreeView.
            if (item.Items.Count == 1 && item.Items[0] == dummyNode)
            {
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                try
                {
                    string search = item.Tag.ToString();
                    bool success = false;
                    // Task.Run(...).Result blocks the UI thread until the server answers. success
                    // is written through the captured variable before Result returns.
                    string[] subfolders = Task.Run(() => this._fileUploadApi.GetChildren(search, out success)).Result;
                    // An empty list from a failed call leaves the placeholder in place, collapses
                    // the item and selects it, so a later expand tries again. An empty list from a
                    // successful call clears the placeholder, leaving a leaf.
                    if (subfolders.Length == 0 &&
                        !success)
                    {
                        item.IsExpanded = false;
                        item.IsSelected = true;
                    }
                    else
                    {
                        item.Items.Clear();

                        for (int i = 0; i < subfolders.Length; ++i)
                        {
                            System.Windows.Controls.TreeViewItem subitem = new System.Windows.Controls.TreeViewItem();
                            // The header is the text after the last backslash: "Z:\Docs\Reports"
                            // shows "Reports". A string without a backslash gives index -1 + 1 =
                            // 0, so the whole string is shown.
                            subitem.Header = subfolders[i].Substring(subfolders[i].LastIndexOf("\\") + 1);
                            subitem.Tag = subfolders[i];
                            subitem.FontWeight = FontWeights.Normal;
                            subitem.Items.Add(dummyNode);
                            subitem.Expanded += new RoutedEventHandler(folder_Expanded);
                            item.Items.Add(subitem);
                        }
                    }
                }
                catch (Exception)
                {

                }

                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Rebuilds SelectedPath by walking from the selected item up to its top-level item,
        /// putting each parent header in front. A backslash separator is added only when the parent
        /// header has no backslash of its own. Example: "Z: (Docs)" → "Reports" gives "Z:
        /// (Docs)\Reports".
        /// </summary>
        private void foldersItem_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            System.Windows.Controls.TreeView tree = (System.Windows.Controls.TreeView)sender;
            System.Windows.Controls.TreeViewItem item = (System.Windows.Controls.TreeViewItem)tree.SelectedItem;
            if (item == null)
            {
                return;
            }

            this.SelectedPath = "";
            string s = "";
            string sep = "";

            do
            {
                s = item.Header.ToString();
                if (s.Contains("\\")) sep = "";
                this.SelectedPath = s + sep + this.SelectedPath;

                // A top-level item's Parent is the TreeView itself, which ends the walk.
                if (item.Parent.GetType().Equals(typeof(System.Windows.Controls.TreeView)))
                {
                    break;
                }
                item = (System.Windows.Controls.TreeViewItem)item.Parent;
                sep = "\\";
            }
            while (true);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal window and makes ShowDialog return true. The
            // caller also requires SelectedPath to be non-null, so OK with nothing selected
            // changes nothing.
            this.DialogResult = true;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            // after a resize of the height window, make sure the window
            // is completely inside of the working area.
            // It must hang entirely on the screen.

            var area = System.Windows.SystemParameters.WorkArea;

            // use a Floor to prevent rounding errors letting the
            // height creep past the bottom of the screen
            int maxWindowHeight = (int)Math.Floor(area.Height);
            // Example: work area top 0 and height 1040 with a new window height of 1000 gives
            // overlap (1040 − 1000) / 2 + 0 = 20; a window whose Top is 50 is moved up to 20,
            // while a Top already at or above 20 is left alone.
            double overlap = (maxWindowHeight - sizeInfo.NewSize.Height) / 2 + area.Top;

            // conditionally move up the top past the working area top
            if (overlap < this.Top) this.Top = overlap;
        }
    }

    public partial class UploadReportWindow : Window
    {
        /// <summary>
        /// Reads and writes the report text box directly; MainUploadWindow sets it from the report
        /// controller's ToString.
        /// </summary>
        public string Text
        {
            get { return txtReport.Text; }
            set { txtReport.Text = value; }
        }

        public UploadReportWindow()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The report text is written as it is, with no CSV conversion, and an existing file at the
        /// chosen path is overwritten.
        /// </summary>
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            using (var fbd = new SaveFileDialog())
            {
                fbd.Filter = "CSV Files | *.csv";
                fbd.DefaultExt = ".csv";
                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    File.WriteAllText(fbd.FileName, this.txtReport.Text);
                }
            }
        }
    }
}
