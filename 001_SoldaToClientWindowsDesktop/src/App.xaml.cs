using System;
using System.Linq;
using System.Windows;
using AlviZa.LogServiceBLL;
using SoldaTo.Client.Windows.Desktop.BLL.CallBackFileSystemBLL;
using SoldaTo.Client.Windows.Desktop.BLL.Services.UpdateClient;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.Initialize;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS.Registry.Applications;
using SoldaTo.Client.Windows.Desktop.ElleVio.Services;
using SoldaTo.Client.Windows.Desktop.Properties;
using SoldaTo.Client.Windows.Desktop.Services.UpdateClientService.BLL;
using SoldaTo.Client.Windows.Desktop.SoldaToClientBLL.CommandLineArgumentEngineBLL;
using SoldaTo.Client.Windows.Desktop.SoldaToClientBLL.Tasks;

namespace SoldaTo.Client.Windows.Desktop
{
    /// <summary>
    /// The client's start: the startup checks (which start logging), one instance per user
    /// session, the browser emulation the old sign-on window needs, the update check, the command
    /// line and saved settings, then the main window.
    /// </summary>
    public partial class App : Application
    {
        private InitializeApplicationMutext _applicationMutex;
        private MainWindow _mainWindow;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The executable's path first, as the single-instance check expects.
            var arguments = Environment.GetCommandLineArgs().ToList();

            var permissionTest = new PermissionTestTask(new CbfsService()).Run();
            if (!permissionTest.Success)
            {
                MessageBox.Show(permissionTest.Message, "SoldaTo", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            var commandLineModel = new CommandLineArgumentEngine(arguments.Skip(1).ToArray()).Run();
            bool launchedViaCommandLine = commandLineModel.HasAnyParameterSet();

            // "noMutex": this process was started again by InitializeInternetExplorerRegistryTask
            // while the first one shuts down, so it neither waits for the mutex nor sets the
            // registry again.
            bool restarted = arguments.Contains("noMutex");
            if (!restarted)
            {
                _applicationMutex = new InitializeApplicationMutext(arguments, launchedViaCommandLine, commandLineModel.QuietMode.Value);
                if (_applicationMutex.Run())
                {
                    return;
                }

                if (!Settings.Default.InternetExplorerSettingsIsSet
                    && InternetExplorer.GetBrowserEmulationVersion() != BrowserEmulationVersion.Version11000)
                {
                    // Sets the registry value, starts this program again and shuts this one down.
                    _applicationMutex.Release();
                    new InitializeInternetExplorerRegistryTask().Run();
                    return;
                }
            }

            // A newer client left by the update service in its folder is installed by that service.
            try
            {
                IUpdateClientService updateClientService = new UpdateClientServiceOn();
                updateClientService.UpdateClient();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "UpdateClient");
            }

            var viewModel = new LoadMainWindowViewModel(new ApplicationServices(), commandLineModel).Run();

            _mainWindow = new MainWindow(viewModel, launchedViaCommandLine);
            MainWindow = _mainWindow;
            if (_applicationMutex != null)
            {
                // A second instance without arguments brings the window up; "-x" shuts this one down.
                _mainWindow.AppMessages.BringToFrontMessage = _applicationMutex.Message;
                _mainWindow.AppMessages.ShutDownMessage = _applicationMutex.ShutDownMessage;
            }
            // Quiet mode starts in the tray; the window shows itself when a silent login fails.
            if (!viewModel.QuietMode)
            {
                _mainWindow.Show();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The drives are unmounted before the process ends.
            if (_mainWindow?.IsLoggedIn == true)
            {
                _mainWindow.LogOffAsync(false).Wait();
            }
            _applicationMutex?.Release();
            base.OnExit(e);
        }
    }
}
