using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AlviZa.LogServiceBLL;
using AlviZa.MwdServerBLL;
using AlviZa.VirtualDriveBLL;
using SoldaTo.Client.Windows.Desktop.Windows;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.AppMessages
{
    using VirtualDrive = AlviZa.VirtualDriveBLL.VirtualDrive; // 001's namespace BLL.VirtualDrive hides the class

    /// <summary>
    /// What the main window receives from outside and does with it: the window procedure's
    /// WM_COPYDATA texts (run as commands after SendMessage has returned), the registered messages
    /// of another instance (bring to front; shut down, "-x"), and the namespace extension's login
    /// protocol. The window tells it about each login and log off.
    /// </summary>
    public class MainWindowAppMessages
    {
        private readonly System.Windows.Window _window;
        private readonly VirtualDriveEvents _virtualDriveEvents;
        private readonly AppMessageCommands _commands;
        private readonly DlpLoginProtocol _loginProtocol;

        /// <summary>InitializeApplicationMutext.Message: a second instance started without arguments.</summary>
        public int BringToFrontMessage { get; set; }

        /// <summary>InitializeApplicationMutext.ShutDownMessage: "-x" (the uninstaller, the installer).</summary>
        public int ShutDownMessage { get; set; }

        /// <param name="mainWindow">The main window, which shows the notices.</param>
        /// <param name="loginRequested">The extension asks for a login (true: open Explorer after it); called on a pool thread.</param>
        public MainWindowAppMessages(System.Windows.Window mainWindow, VirtualDriveEvents virtualDriveEvents, Action<bool> loginRequested)
        {
            _window = mainWindow;
            _virtualDriveEvents = virtualDriveEvents;
            _commands = new AppMessageCommands(new ApplicationController((IApplicationController)mainWindow));
            _loginProtocol = new DlpLoginProtocol(loginRequested);
        }

        /// <summary>After the shares are mounted: the commands' session, the Explorer menu, the extension's login.</summary>
        public void LoggedIn(MwdServer server, MwdServerConfig2 serverConfig, List<VirtualDrive> drives)
        {
            _commands.LoggedIn(server, serverConfig, drives);
            AppMessage.AddExplorerMenu(drives.Select(d => d.VirtualDriveMountingPoint.DriveLetter));
            _loginProtocol.LoggedIn(server);
        }

        public void LoggedOff()
        {
            _commands.LoggedOff();
            _loginProtocol.LoggedOut();
        }

        /// <summary>A login the extension asked for failed or was given up.</summary>
        public void LoginCancelled()
        {
            _loginProtocol.LoginCancelled();
        }

        /// <summary>The hook for HwndSource.AddHook on the main window's handle.</summary>
        public IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WinApi.WM_COPYDATA)
            {
                string text = Marshal.PtrToStructure<WinApi.COPYDATASTRUCT>(lParam).lpData;
                handled = true;
                // The sender waits in SendMessage until this returns.
                _window.Dispatcher.BeginInvoke(new Action(() => Run(text)));
            }
            else if (msg != 0 && msg == BringToFrontMessage)
            {
                _window.Show();
                _window.WindowState = System.Windows.WindowState.Normal;
                _window.Activate();
            }
            else if (msg != 0 && msg == ShutDownMessage)
            {
                System.Windows.Application.Current.Shutdown();
            }
            return IntPtr.Zero;
        }

        private void Run(string text)
        {
            if (Log.IsDetailed())
            {
                Log.LogInformation("AppMessage: " + text);
            }
            try
            {
                var message = AppMessage.Parse(text);
                switch (message.Kind)
                {
                    case AppMessageKind.SessionIsExpired:
                        // As when the drive finds the session expired.
                        _virtualDriveEvents.InvokeSessionIsExpired(this);
                        break;
                    case AppMessageKind.ProviderIsUnauthorized:
                        // "address\ndrive": the storage provider's sign-in page, the drive in the title.
                        LoginGraphEdge.Create(message.Path).Login();
                        break;
                    case AppMessageKind.BulkUpload:
                        _commands.BulkUpload(message.Path);
                        break;
                    default:
                        _commands.Create(message)?.Execute();
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "AppMessage");
            }
        }
    }
}
