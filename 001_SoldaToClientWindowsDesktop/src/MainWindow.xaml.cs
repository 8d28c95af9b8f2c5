using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using AlviZa.LogServiceBLL;
using AlviZa.VirtualDriveBLL;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;
using SoldaTo.Client.Windows.Desktop.BLL;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.RoutedEventArgs;
using SoldaTo.Client.Windows.Desktop.ClientBLL;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.AppMessages;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.Initialize;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogOff;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using SoldaTo.Client.Windows.Desktop.GUI;
using SoldaTo.Client.Windows.Desktop.SoldaToClientBLL.ViewModels;
using SoldaTo.Client.Windows.Desktop.Views;
using SoldaTo.Client.Windows.Desktop.Windows;
using Settings = SoldaTo.Client.Windows.Desktop.Properties.Settings;
using NotificationControl = SoldaTo.Client.Windows.Desktop.Controls.NotificationControl.NotificationControl;

namespace SoldaTo.Client.Windows.Desktop
{
    /// <summary>
    /// The login form and the tray icon: Connect asks the server for its sign-in modes, Login signs
    /// in and mounts the shares, Log Off ends the session and unmounts them.
    /// </summary>
    public partial class MainWindow : Window, IMainWindowView, IApplicationController
    {
        private bool _launchedViaCommandLine;
        private bool _onSilentErrorHasHappened;
        private char _newChar;
        private readonly List<string> _driveLettersList = new List<string>();
        private readonly VirtualDriveEvents _virtualDriveEvents = new VirtualDriveEvents();
        private MwdServer _server;
        private List<VirtualDrive> _virtualDrives = new List<VirtualDrive>();
        private readonly ServerIsNotAvailableGUIHandler _serverIsNotAvailableHandler;
        private readonly OperationIsTakingTooLongHandler _operationIsTakingTooLongHandler = new OperationIsTakingTooLongHandler();
        private readonly MountedDrivesEvents _mountedDrivesEvents;
        private readonly MainWindowAppMessages _appMessages;

        /// <summary>The messages from other instances and from Explorer; App gives it the registered message ids.</summary>
        public MainWindowAppMessages AppMessages => _appMessages;

        public MainWindow(MainWindowViewModel viewModel, bool launchedViaCommandLine)
        {
            InitializeComponent();
            _launchedViaCommandLine = launchedViaCommandLine;

            // A second instance and the Explorer extension send their messages to this handle,
            // which exists before the window is shown (quiet mode starts in the tray).
            Settings.Default.MainWindowHandle = new WindowInteropHelper(this).EnsureHandle().ToInt32();
            _appMessages = new MainWindowAppMessages(this, _virtualDriveEvents,
                openExplorer => Dispatcher.BeginInvoke(new Action(async () => await LoginRequested(openExplorer))));
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(_appMessages.WndProc);
            Settings.Default.ShowExplorer = viewModel.ShowExplorer;
            Settings.Default.ShowRecentFilesAndFolders = viewModel.ShowRecentFilesAndFolders;
            Settings.Default.Save();

            rememberMeCheckBox.IsChecked = viewModel.RememberMe;
            new InitializeGUI(this, viewModel.UseMyCurrentLogin.ToString(), viewModel.DriveLetter, viewModel.ServerUrl,
                launchedViaCommandLine, _driveLettersList, ref _newChar, AppGlobals.Version, new CustomUI()).Run();
            // Without the central configuration the form shows the saved settings with the
            // installer's settings or the command line over them.
            if (!Settings.Default.UseGlobalConfig.StartsWith("yes"))
            {
                if (!string.IsNullOrEmpty(viewModel.ServerUrl))
                {
                    textBoxMwdServerName.RemoveWatermak();
                    textBoxMwdServerName.Text = viewModel.ServerUrl;
                }
                if (!string.IsNullOrEmpty(viewModel.Username)) textBoxUsername.Text = viewModel.Username;
                if (!string.IsNullOrEmpty(viewModel.Password)) passwordBoxPassword.Password = viewModel.Password;
                driveLetterTextBox.Text = viewModel.DriveLetter;
                mapAtStartupCheckBox.IsChecked = viewModel.MapOnStartup;
                useMyCurrentLoginRadioButton.IsChecked = viewModel.UseMyCurrentLogin;
                useFollowingLoginRadioButton.IsChecked = !viewModel.UseMyCurrentLogin;
            }
            taskbarIcon.ForceCreate(false);
            // The drive asks for a log off when the user exceeds the allowed file operations.
            _virtualDriveEvents.LogOff += () => Dispatcher.BeginInvoke(new Action(() => ButtonLogOff_Click(this, null)));
            // The server gone (Retry, Log off, Pause) or back, an expired session, a storage
            // provider's sign-in (the drive's call waits for the window, then tries again), a slow
            // folder listing, the drives' notices.
            _serverIsNotAvailableHandler = new ServerIsNotAvailableGUIHandler(this);
            _mountedDrivesEvents = new MountedDrivesEvents(_virtualDriveEvents, _serverIsNotAvailableHandler.Run,
                _serverIsNotAvailableHandler.HideWindow, () => Dispatcher.BeginInvoke(new Action(SessionIsExpired)),
                text => Dispatcher.Invoke(() => LoginGraphEdge.Create(text).Login()), ShowNotification,
                _operationIsTakingTooLongHandler.Run, _operationIsTakingTooLongHandler.CloseDialog);

            var initializeLogin = InitializeMainWindowLogin();
            // "Map at startup" (saved, or /m) logs in and mounts without a click.
            if (initializeLogin.Success && mapAtStartupCheckBox.IsChecked == true && !string.IsNullOrEmpty(textBoxMwdServerName.Text))
            {
                Dispatcher.BeginInvoke(new Action(async () => await LogInAsync()));
            }
            else if (!initializeLogin.Success)
            {
                ShowAfterError(initializeLogin.Message);
            }
        }

        public bool IsLoggedIn => _server != null;

        private OperationResult<bool> InitializeMainWindowLogin()
        {
            return new InitializeMainWindowLogin(textBoxMwdServerName, buttonLogin, buttonConnect, textBoxUsername,
                passwordBoxPassword, labelUsername, labelDrive, driveLetterTextBox, scrollBar,
                ref _launchedViaCommandLine, ref _onSilentErrorHasHappened, rememberMeCheckBox, string.Empty).Run();
        }

        /// <summary>The server named in the form, or null after telling the user the address is wrong.</summary>
        private MwdServer CreateServer()
        {
            try
            {
                return new InitializeTask(textBoxMwdServerName.Text.Trim(), Cursor, buttonLogin, string.Empty).Run();
            }
            catch (UriFormatException)
            {
                MessageBox.Show("Incorrect server URL!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return null;
            }
        }

        private async void ButtonConnect_Click(object sender, RoutedEventArgs e)
        {
            buttonConnect.IsEnabled = false;
            Cursor = Cursors.Wait;
            try
            {
                var server = CreateServer();
                if (server == null || !await new CheckIfServerExistsTask(server).Run())
                {
                    return;
                }
                var result = InitializeMainWindowLogin();
                if (!result.Success && !string.IsNullOrEmpty(result.Message))
                {
                    MessageBox.Show(result.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            finally
            {
                Cursor = null;
                buttonConnect.IsEnabled = true;
            }
        }

        private async void ButtonLogin_Click(object sender, RoutedEventArgs e)
        {
            await LogInAsync();
        }

        /// <summary>
        /// Signs in (user name and password, the Windows login, SSO or Duo, as LogInTask decides),
        /// saves the form, shows the login notices, then mounts the shares.
        /// </summary>
        private async Task LogInAsync()
        {
            // A login started in the tray (quiet mode) shows no notices.
            bool silent = !IsVisible;
            buttonLogin.IsEnabled = false;
            Cursor = Cursors.Wait;
            try
            {
                Settings.Default.UseMyCurrentLogin = useMyCurrentLoginRadioButton.IsChecked == true;
                var server = CreateServer();
                if (server == null || !await new CheckIfServerExistsTask(server).Run())
                {
                    ShowAfterError(string.Empty);
                    return;
                }
                server.VirtualDriveEvents = _virtualDriveEvents;

                var result = await new LogInTask(this, server, server.MwdServerName, textBoxUsername.Text, passwordBoxPassword.Password).Run();
                if (!result.IsSuccessful)
                {
                    ShowAfterError(result.ErrorMessage);
                    return;
                }
                SaveLogin(result);

                double speed = await new SpeedTestTask(server).Run();
                var logoTask = new PullLogoTask(server.MwdServerName, server).Run();
                var logo = logoTask == null ? null : await logoTask;
                if (logo != null)
                {
                    logoImage.Source = logo;
                }
                bool ssoLogin = Settings.Default.UseCustomLoginProvider || Settings.Default.ADFSRequired || Settings.Default.SAMLRequired;
                bool clientLimit = result.MaxFileSizeClient != -1;
                new DisplayLoginMessage(silent, ssoLogin, clientLimit ? result.MaxFileSizeClient : result.MaxFileSizeGlobal,
                    clientLimit ? "The mapped drive" : "The global", result.ServerConfig, speed).Display();

                var mountResult = await new MountSharesTask(server, result, driveLetterTextBox.Text, _virtualDriveEvents).Run();
                if (!string.IsNullOrEmpty(mountResult.Message))
                {
                    MessageBox.Show(mountResult.Message, "SoldaTo", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                _server = server;
                _virtualDrives = mountResult.Drives;
                if (_virtualDrives.Count == 0)
                {
                    await LogOffAsync(false);
                    ShowAfterError(string.Empty);
                    return;
                }
                _mountedDrivesEvents.Mounted(mountResult);
                _serverIsNotAvailableHandler.Reset();
                AddToExplorer();
                SetLoggedIn(true);
                _appMessages.LoggedIn(server, result.ServerConfig, _virtualDrives);
                Hide();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Login");
                ShowAfterError(ex.Message);
            }
            finally
            {
                Cursor = null;
                buttonLogin.IsEnabled = true;
            }
        }

        /// <summary>The form is kept for the next start only with Remember me, the password only where the server allows it.</summary>
        private void SaveLogin(LogInTaskResult result)
        {
            var settings = Settings.Default;
            settings.ServerURL = textBoxMwdServerName.Text.Trim();
            settings.DriveLetter = driveLetterTextBox.Text;
            settings.RememberMe = rememberMeCheckBox.IsChecked == true;
            settings.MapOnStartup = mapAtStartupCheckBox.IsChecked == true;
            settings.Username = settings.RememberMe ? textBoxUsername.Text : string.Empty;
            settings.Password = settings.RememberMe && result.ServerConfig.AllowPasswordSaving && passwordBoxPassword.Password.Length > 0
                ? new DataProtection().Protect(passwordBoxPassword.Password)
                : string.Empty;
            settings.Save();
        }

        /// <summary>
        /// The mounted drives in Explorer's navigation pane (their ids kept for the log off to
        /// remove) and, with "show Explorer", an Explorer window on the first drive.
        /// </summary>
        private void AddToExplorer()
        {
            var driveLetters = _virtualDrives.Select(d => d.VirtualDriveMountingPoint.DriveLetter).ToList();
            if (Settings.Default.MapDriveToNavigationBar)
            {
                foreach (var driveLetter in driveLetters)
                {
                    string id = Guid.NewGuid().ToString();
                    RegistryFunc.CreateFolderInNavigationBar(id, "SoldaTo (" + driveLetter + ")", driveLetter + "\\", AppGlobals.ApplicationExePath);
                    Settings.Default.NavigationBarGUIDs += id + ";";
                }
                Settings.Default.Save();
            }
            if (Settings.Default.ShowExplorer)
            {
                Process.Start("explorer.exe", driveLetters[0] + "\\");
            }
        }

        private async void ButtonLogOff_Click(object sender, RoutedEventArgs e)
        {
            if (IsLoggedIn)
            {
                await LogOffAsync(false);
            }
            Show();
        }

        /// <summary>
        /// Ends the session on the server, cleans the registry and unmounts every drive
        /// (LogOffTask), off the UI thread so that App can wait for it when the program ends.
        /// </summary>
        public Task LogOffAsync(bool sessionExpired)
        {
            var logOffTask = new LogOffTask(_server, _virtualDrives, this, sessionExpired);
            _server = null;
            _virtualDrives = new List<VirtualDrive>();
            _mountedDrivesEvents.LoggedOff();
            _appMessages.LoggedOff();
            _operationIsTakingTooLongHandler.CloseAllWindows();
            Settings.Default.NavigationBarGUIDs = string.Empty;
            Settings.Default.Save();
            SetLoggedIn(false);
            return Task.Run(() => logOffTask.Run());
        }

        private void SetLoggedIn(bool loggedIn)
        {
            buttonLogOff.Visibility = loggedIn ? Visibility.Visible : Visibility.Hidden;
            buttonLogin.Visibility = loggedIn ? Visibility.Hidden : Visibility.Visible;
            logOffMenuItem.IsEnabled = loggedIn;
        }

        /// <summary>A login that fails in the tray brings the window up, with its reason if it has one.</summary>
        private void ShowAfterError(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            if (!IsVisible)
            {
                Show();
            }
        }

        /// <summary>
        /// A notice of a task or a drive: a balloon over the tray icon, or a message box where the
        /// notice asks for one.
        /// </summary>
        public void ShowNotification(VirtualDriveEventArgs e)
        {
            if (e.MessageWindowKind == VirtualDriveEventMessageWindowKind.None)
            {
                return;
            }
            // Tasks and drives call this from worker threads.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (e.MessageWindowKind == VirtualDriveEventMessageWindowKind.MessageBox || e.MessageWindowKind == VirtualDriveEventMessageWindowKind.WPFWindow)
                {
                    MessageBox.Show(e.Message, "SoldaTo", MessageBoxButton.OK,
                        e.Type == VirtualDriveEventType.Information || e.Type == VirtualDriveEventType.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
                    return;
                }
                taskbarIcon.ShowCustomBalloon(new NotificationControl { BalloonHeader = "SoldaTo", BalloonText = e.Message }, PopupAnimation.Slide, 5000);
            }));
        }

        /// <summary>
        /// The drive, or the Explorer extension through the window's messages, found the session
        /// expired: log off without asking the server, and the form comes back.
        /// </summary>
        private void SessionIsExpired()
        {
            if (!IsLoggedIn)
            {
                return;
            }
            Log.LogWarning("Session is expired, logging off");
            _ = LogOffAsync(true);
            ShowAfterError("Session is expired!");
        }

        /// <summary>Used by the server-unavailable window's Log Off.</summary>
        public void ShowMessageAndLogOffClient(string message)
        {
            MessageBox.Show(message, "SoldaTo", MessageBoxButton.OK, MessageBoxImage.Warning);
            _ = LogOffAsync(false);
            Show();
        }

        /// <summary>Used by the server-unavailable window's Retry: asks the server, on the UI thread.</summary>
        public bool ServerIsAccessible()
        {
            bool sslCertIssue = false;
            return _server != null && _server.Exists(ref sslCertIssue, 0) == AlviZa.MwdServerBLL.ServerState.Reachable;
        }

        /// <summary>Tells Explorer that the drives changed, after the server came back.</summary>
        public void RefreshExplorer()
        {
            ElleVio.OS.Shell.ShellFunctions.RefreshMyComputer();
        }

        private void ScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            int step = e.ScrollEventType == ScrollEventType.SmallDecrement ? 1
                : e.ScrollEventType == ScrollEventType.SmallIncrement ? -1 : 0;
            char letter = string.IsNullOrEmpty(driveLetterTextBox.Text) ? 'W' : char.ToUpperInvariant(driveLetterTextBox.Text[0]);
            if (letter < 'A' || letter > 'Z')
            {
                letter = 'W';
            }
            driveLetterTextBox.Text = (char)('A' + (letter - 'A' + step + 26) % 26) + ":";
        }

        /// <summary>Explorer's extension asks for a login: the form logs in by itself where it would at startup
        /// (map at startup), else it shows itself. A failed login tells the extension; with openExplorer,
        /// Explorer opens on the first drive.</summary>
        private async Task LoginRequested(bool openExplorer)
        {
            if (!IsLoggedIn)
            {
                ShowWindow_Click(this, null);
                if (mapAtStartupCheckBox.IsChecked != true || !buttonLogin.IsEnabled)
                {
                    return;
                }
                await LogInAsync();
                if (!IsLoggedIn)
                {
                    _appMessages.LoginCancelled();
                    return;
                }
            }
            if (openExplorer)
            {
                Process.Start("explorer.exe", _virtualDrives[0].VirtualDriveMountingPoint.DriveLetter + "\\");
            }
        }

        private void ShowWindow_Click(object sender, RoutedEventArgs e)
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // The window checks and saves the settings; the changed ones reach the mounted drives.
            new SettingsWindow(_mountedDrivesEvents.SettingsChanged).ShowDialog();
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow().ShowDialog();
        }

        /// <summary>Tools → Debug: DEBUG logging, or back to the default level; kept for the next start.</summary>
        private void Debug_Click(object sender, RoutedEventArgs e)
        {
            int level = ((System.Windows.Controls.MenuItem)sender).IsChecked
                ? (int)LogLevel.DEBUG
                : int.Parse((string)Settings.Default.Properties["LogLevel"].DefaultValue);
            Settings.Default.LogLevel = level;
            Settings.Default.Save();
            Log.SetLogLevel(level);
        }

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Exit_Click(sender, new ExitRoutedEventArgs(true));
        }

        /// <summary>Ends the program (App.OnExit unmounts the drives), asking first where the request says so and drives are mounted.</summary>
        private void Exit_Click(object sender, ExitRoutedEventArgs e)
        {
            if (e.ShowExitMessageBox && IsLoggedIn
                && MessageBox.Show("Your drives will be disconnected. Do you want to exit?", "SoldaTo",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            Application.Current.Shutdown();
        }
    }
}
