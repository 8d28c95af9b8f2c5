/*
 * A settings dialog that loads Properties.Settings.Default into its boxes and, on OK, checks each
 * numeric field against its range, writes the changed values, passes the changed properties to the
 * constructor's callback, saves, and applies the new cache interval. OnPreviewTextInput refuses
 * any keystroke that would leave a box non-numeric or out of range, and flashes that box. The
 * Explorer and navigation-bar boxes write Settings.Default as soon as they change, so OnClosed
 * puts back the values captured when the window opened unless OK saved. The file cache row is
 * shown only if Shift is held while the window opens.
 */
using SoldaTo.Client.Windows.Desktop.BLL;
using SoldaTo.Client.Windows.Desktop.BLL.VirtualDrive;
using SoldaTo.Client.Windows.Desktop.Properties;
using Settings = SoldaTo.Client.Windows.Desktop.Properties.Settings; // not BLL.Settings, also imported here
using System;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SoldaTo.Client.Windows.Desktop
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// These controls follow the Use cache box; the file cache ones do so only while their row
        /// is visible.
        /// </summary>
        private UIElement[] _cacheControls;
        private UIElement[] _fileCacheControls;
        /// <summary>
        /// While true, OnPreviewTextInput ignores all input; the constructor clears it as its last
        /// step.
        /// </summary>
        private bool _initializing = true;
        private Action<SettingsPropertyCollection> _onSettingsChanged;
        /// <summary>The two boxes that write Settings.Default at once, as they were; put back unless OK saves.</summary>
        private readonly bool _showExplorer = Settings.Default.ShowExplorer;
        /// <summary>
        /// Field initializers run before the constructor body, so both values are read before
        /// loading the check boxes can fire their handlers.
        /// </summary>
        private readonly bool _mapDriveToNavigationBar = Settings.Default.MapDriveToNavigationBar;
        /// <summary>
        /// Set only by OK after Save; OnClosed reads it to decide whether to revert.
        /// </summary>
        private bool _saved;

        public SettingsWindow(Action<SettingsPropertyCollection> onSettingsChanged)
        {
            InitializeComponent();
            _cacheControls = new UIElement[] { textBoxCacheRefreshInterval, label1, label2 };
            _fileCacheControls = new UIElement[] { textBoxFileCacheRefreshInterval, fileCache_label1, fileCache_label2 };
            // With Shift held, row 5 takes row 4's height; otherwise its height is 0, which hides
            // the file cache row.
            if(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                FileCache_Grid.Visibility = Visibility.Visible;
                gridMain.RowDefinitions[5].Height = gridMain.RowDefinitions[4].Height;
                gridMain.UpdateLayout();
            }
            else
            {
                gridMain.RowDefinitions[5].Height = new GridLength(0);
            }
            this._onSettingsChanged = onSettingsChanged;
            Uri icon = new Uri("pack://application:,,,/Images/RALTEZA64.ico", UriKind.RelativeOrAbsolute);
            this.Icon = BitmapFrame.Create(icon);
            this.Title = $"Settings - RALTEZA Client for Windows";

            var converter = new System.Windows.Media.BrushConverter();
            this.Background = (Brush)converter.ConvertFrom("#FFDCE5E8");

            textBoxCacheRefreshInterval.Text = Convert.ToString(Settings.Default.CacheRefreshInterval);
            textBoxTimeOutInterval.Text = Convert.ToString(Settings.Default.OperationTimeout);
            txtNumberOfDownloadThreads.Text = Convert.ToString(Settings.Default.DownloadThreadCount);
            txtDownloadChunkSize.Text = Convert.ToString(Settings.Default.DownloadChunkSize);
            txtUploadBufferSize.Text = Convert.ToString(Settings.Default.UploadBufferSize);
            // The box is inverted: checked means hide, so the stored value is its negation.
            chkHideQuickAccessFolders.IsChecked = !Settings.Default.ShowRecentFilesAndFolders;
            chkDisplayWindowsExplorerOnLogin.IsChecked = Settings.Default.ShowExplorer;
            chkOptimizeForPerformance.IsChecked = Settings.Default.OptimizeForPerformance;
            chkIncludeOwaspHeaders.IsChecked = Settings.Default.IncludeOwaspHeaders;
            chkMapDriveToNavigationBar.IsChecked = Settings.Default.MapDriveToNavigationBar;
            // A stored interval of 0 means the cache is off; any positive value means it is on.
            EnableCacheControls(Settings.Default.CacheRefreshInterval > 0);
            _initializing = false;
        }

        private void EnableCacheControls(bool enable)
        {
            // Makes the check box match when this is called from the constructor.
            chkUseCache.IsChecked = enable;
            bool enableFileCache = FileCache_Grid.Visibility == Visibility.Visible;
            foreach (var control in _cacheControls)
            {
                control.IsEnabled = enable;
            }
            if (enableFileCache)
            {
                foreach (var control in _fileCacheControls)
                {
                    control.IsEnabled = enable;
                }
            }

            // Off shows 0 in both boxes. On shows the stored values, with 30 and 5 put in for a
            // stored 0. For example, a stored CacheRefreshInterval of 0 and the user ticking Use
            // cache gives 30.
            string cacheInterval = "0";
            string fileCacheInterval = "0";
            if (enable)
            {
                cacheInterval = Convert.ToString(Settings.Default.CacheRefreshInterval);
                fileCacheInterval = Convert.ToString(Settings.Default.FileCacheTimeout);
                if (cacheInterval == "0")
                {
                    cacheInterval = "30";
                }
                if (fileCacheInterval == "0")
                {
                    fileCacheInterval = "5";
                }
            }
            textBoxCacheRefreshInterval.Text = cacheInterval;
            textBoxFileCacheRefreshInterval.Text = fileCacheInterval;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // Fields are checked in a fixed order, and the first bad one shows a message and
            // returns. Fields that passed before it have already been written to Settings.Default,
            // but nothing has been saved.
            var modifiedList = new SettingsPropertyCollection();

            int timeout;
            // The drives' server calls take at most 1000 seconds (SoldaToServerConfiguration).
            if (int.TryParse(textBoxTimeOutInterval.Text, out timeout) && timeout >= 1 && timeout <= 1000)
            {
                if (Settings.Default.OperationTimeout != timeout)
                {
                    Settings.Default.OperationTimeout = timeout;
                    modifiedList.Add(Settings.Default.Properties["OperationTimeout"]);
                }
            }
            else
            {
                MessageBox.Show("Timeout interval value must be in [1,1000] range.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // If Use cache is off, the check short-circuits and cacheValue stays 0, so 0 is stored
            // to mean cache off. If it is on, the value must be 1 to 10000.
            int cacheValue = 0;
            if (!chkUseCache.IsChecked.GetValueOrDefault() || (int.TryParse(textBoxCacheRefreshInterval.Text, out cacheValue) && cacheValue >= 1 && cacheValue <= 10000))
            {
                if (Settings.Default.CacheRefreshInterval != cacheValue)
                {
                    Settings.Default.CacheRefreshInterval = cacheValue;
                    modifiedList.Add(Settings.Default.Properties["CacheRefreshInterval"]);
                }
            }
            else
            {
                MessageBox.Show("Cache expires value must be in [1,10000] range.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // FileCacheTimeout is checked and written only while its row is shown; otherwise it is
            // left as it was. With Use cache off it becomes 0.
            if (FileCache_Grid.Visibility == Visibility.Visible)
            {
                double fileCacheValue = 0;
                if (!chkUseCache.IsChecked.GetValueOrDefault() || (double.TryParse(textBoxFileCacheRefreshInterval.Text, out fileCacheValue) && fileCacheValue >= 0.1 && fileCacheValue <= 10000))
                {
                    if (Settings.Default.FileCacheTimeout != fileCacheValue)
                    {
                        Settings.Default.FileCacheTimeout = fileCacheValue;
                        modifiedList.Add(Settings.Default.Properties["FileCacheTimeout"]);
                    }
                }
                else
                {
                    MessageBox.Show("Cache items expire value must be in [0.1,10000] range.",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }

            int downloadThreads;
            // The download and upload fields are checked even when Optimize for performance has
            // disabled their panels.
            if (int.TryParse(txtNumberOfDownloadThreads.Text, out downloadThreads) && downloadThreads >= 1 && downloadThreads <= 10)
            {
                if (Settings.Default.DownloadThreadCount != downloadThreads)
                {
                    Settings.Default.DownloadThreadCount = downloadThreads;
                    modifiedList.Add(Settings.Default.Properties["DownloadThreadCount"]);
                }
            }
            else
            {
                MessageBox.Show("Number of download threads must be in [1,10] range.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            int downloadChunkSize;
            // Chunk and buffer sizes are in MB, as the messages say, and must be 1 to 20.
            if (int.TryParse(txtDownloadChunkSize.Text, out downloadChunkSize) && downloadChunkSize >= 1 && downloadChunkSize <= 20L)
            {
                if (Settings.Default.DownloadChunkSize != downloadChunkSize)
                {
                    Settings.Default.DownloadChunkSize = downloadChunkSize;
                    modifiedList.Add(Settings.Default.Properties["DownloadChunkSize"]);
                }
            }
            else
            {
                MessageBox.Show("Download chunk size must be in [1,20] MB range",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            int uploadBuffer;
            if (int.TryParse(txtUploadBufferSize.Text, out uploadBuffer) && uploadBuffer >= 1 && uploadBuffer <= 20L)
            {
                if (Settings.Default.UploadBufferSize != uploadBuffer)
                {
                    Settings.Default.UploadBufferSize = uploadBuffer;
                    modifiedList.Add(Settings.Default.Properties["UploadBufferSize"]);
                }
            }
            else
            {
                MessageBox.Show("Upload chunk size must be in [1,20] MB range",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            //
            // Get other settings
            //
            bool isChecked = !chkHideQuickAccessFolders.IsChecked.GetValueOrDefault();
            // Besides being stored, the new value goes straight to
            // RegistryFunc.FrequentlyUsedFilesAndFolders.
            if (Settings.Default.ShowRecentFilesAndFolders != isChecked)
            {
                Settings.Default.ShowRecentFilesAndFolders = isChecked;
                RegistryFunc.FrequentlyUsedFilesAndFolders(Settings.Default.ShowRecentFilesAndFolders);
                modifiedList.Add(Settings.Default.Properties["ShowRecentFilesAndFolders"]);
            }

            isChecked = chkOptimizeForPerformance.IsChecked.GetValueOrDefault();
            if (Settings.Default.OptimizeForPerformance != isChecked)
            {
                Settings.Default.OptimizeForPerformance = isChecked;
                modifiedList.Add(Settings.Default.Properties["OptimizeForPerformance"]);
            }

            isChecked = chkIncludeOwaspHeaders.IsChecked.GetValueOrDefault();
            if (Settings.Default.IncludeOwaspHeaders != isChecked)
            {
                Settings.Default.IncludeOwaspHeaders = isChecked;
                modifiedList.Add(Settings.Default.Properties["IncludeOwaspHeaders"]);
            }

            isChecked = chkMapDriveToNavigationBar.IsChecked.GetValueOrDefault();
            // Compared with the value captured at opening, not with Settings.Default: the check
            // handlers already wrote Settings.Default, so comparing with it would never find a
            // change.
            if (_mapDriveToNavigationBar != isChecked)
            {
                Settings.Default.MapDriveToNavigationBar = isChecked;
                modifiedList.Add(Settings.Default.Properties["MapDriveToNavigationBar"]);
            }

            // Call On Settings Changed
            if(modifiedList.Count > 0)
            {
                // The callback runs only when at least one property changed. ShowExplorer is never
                // in the list, even though Save below stores whatever its handlers wrote.
                _onSettingsChanged(modifiedList);
            }
            // Save also stores the values written by the immediate-write boxes; _saved stops
            // OnClosed from reverting them.
            Settings.Default.Save();
            _saved = true;

            //Apply Cache Settings without restart
            DirectoryEnumerationCache.SetCacheInterval(Convert.ToDouble(cacheValue));

            //Close the settings window
            this.Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancel, the title-bar close, or any close without a successful OK puts both
            // immediate-write settings back to their opening values.
            if (!_saved)
            {
                Settings.Default.ShowExplorer = _showExplorer;
                Settings.Default.MapDriveToNavigationBar = _mapDriveToNavigationBar;
            }
            base.OnClosed(e);
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if(_initializing)
            {
                return;
            }

            // Only the file cache box accepts a decimal point.
            bool allowDot = sender == textBoxFileCacheRefreshInterval;
            //Check If input is a valid Number Or not
            foreach (var ch in e.Text)
            {
                // The first pass looks only at the typed text. A bad character flashes the box and
                // marks the input handled, so it is dropped.
                if (ch.Equals('.') ? !allowDot : !Char.IsDigit(ch))
                {
                    if(sender is Control control)
                    {
                        FlashWindow(control);
                        e.Handled = true;
                    }
                }
            }

            if (e.Handled == false && sender is TextBox textBox)
            {
                string text = textBox.Text;
                // Builds the text as it would be after the typed text replaces the selection. For
                // example, "12" with the caret after "1" and nothing selected, typing "5", gives
                // "152".
                string updatedText = text.Substring(0, textBox.SelectionStart) + e.Text + text.Substring(textBox.SelectionStart + textBox.SelectionLength);
                foreach (var ch in updatedText)
                {
                    if (ch.Equals('.') ? !allowDot : !Char.IsDigit(ch))
                    {
                        FlashWindow(textBox);
                        e.Handled = true;
                        break;
                    }
                }

                if(!e.Handled)
                {
                    double doubleVal = 0;
                    int val = 0;
                    // A lone "." is allowed so a decimal can be started; a second dot such as
                    // "1.2." fails to parse. Integer boxes leave doubleVal at 0 and the decimal
                    // box leaves val at 0.
                    bool valid = allowDot ? updatedText == "." || double.TryParse(updatedText, out doubleVal) : int.TryParse(updatedText, out val);
                    if(valid)
                    {
                        // These ranges mirror the OK checks. For example, typing "0" into an empty
                        // timeout box is refused because 0 is below 1.
                        if (sender == textBoxTimeOutInterval)
                        {
                            valid = val >= 1 && val <= 1000;
                        }
                        else if (sender == textBoxCacheRefreshInterval)
                        {
                            valid = val >= 1 && val <= 10000;
                        }
                        else if (sender == textBoxFileCacheRefreshInterval)
                        {
                            // Here 0 to 10000 is accepted, while OK requires at least 0.1.
                            valid = doubleVal >= 0 && doubleVal <= 10000;
                        }
                        else if (sender == txtNumberOfDownloadThreads)
                        {
                            valid = val >= 1 && val <= 10;
                        }
                        else if (sender == txtDownloadChunkSize || sender == txtUploadBufferSize)
                        {
                            valid = val >= 1 && val <= 20L;
                        }
                    }

                    // Deleting is not text input, so a box can still end up empty; OK then rejects
                    // it.
                    if(!valid)
                    {
                        FlashWindow(textBox);
                        e.Handled = true;
                    }
                }
            }
        }

        private void ChkUseCache_Checked(object sender, RoutedEventArgs e)
        {
            EnableCacheControls(true);
        }

        private void ChkUseCache_Unchecked(object sender, RoutedEventArgs e)
        {
            EnableCacheControls(false);
        }

        /// <summary>
        /// Writes Settings.Default as soon as the box changes, including when the constructor loads
        /// it. OK saves it; Cancel or closing the window puts it back.
        /// </summary>
        private void ChkDisplayWindowsExplorerOnLogin_Checked(object sender, RoutedEventArgs e)
        {
            Settings.Default.ShowExplorer = true;
        }

        private void ChkDisplayWindowsExplorerOnLogin_Unchecked(object sender, RoutedEventArgs e)
        {
            Settings.Default.ShowExplorer = false;
        }

        void ChkOptimizeForPerformance_Checked(object sender, RoutedEventArgs e)
        {
            // Disables the three download/upload panels; their values are still checked on OK.
            stkDownloadThreads.IsEnabled = false;
            stkDownloadChunkSize.IsEnabled = false;
            stkUploadBufferSize.IsEnabled = false;
        }

        void ChkOptimizeForPerformance_Unchecked(object sender, RoutedEventArgs e)
        {
            stkDownloadThreads.IsEnabled = true;
            stkDownloadChunkSize.IsEnabled = true;
            stkUploadBufferSize.IsEnabled = true;
        }

        private void chkMapDriveToNavigationBar_Checked(object sender, RoutedEventArgs e)
        {
            // Written at once like ShowExplorer; OnClosed restores it unless OK saved.
            Settings.Default.MapDriveToNavigationBar = true;
        }

        private void chkMapDriveToNavigationBar_Unchecked(object sender, RoutedEventArgs e)
        {
            Settings.Default.MapDriveToNavigationBar = false;
        }

        /// <summary>
        /// Sets the background to Transparent, then forces a render with an empty Invoke at Render
        /// priority so the change shows at once. After 0.2 seconds the timer stops itself and sets
        /// the background to White, not to whatever it was before.
        /// </summary>
        private void FlashWindow(Control control)
        {
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.2) };
            timer.Tick += delegate
            {
                timer.Stop();
                control.Background = System.Windows.Media.Brushes.White;
                control.Dispatcher.Invoke(delegate { }, DispatcherPriority.Render);
            };
            control.Background = System.Windows.Media.Brushes.Transparent;
            control.Dispatcher.Invoke(delegate { }, DispatcherPriority.Render);
            timer.Start();
        }
    }
}
