/*
 * Manages a single non-modal "network or server unavailable" window that offers Retry, Log Off and
 * Pause. Run and HideWindow queue their work on the UI dispatcher with InvokeAsync and are async
 * void, so callers return before the window is shown or hidden. Run shows nothing while a window
 * is already open, and after Pause it holds back new windows for 30 seconds. Retry asks the main
 * window whether the server is reachable. It closes the window and refreshes the explorer on
 * success, and otherwise restores the prompt. Log Off hands control to the main window. Reset
 * clears the pause state.
 */
using System;
using System.Windows;
using AlviZa.LogServiceBLL;
using SoldaTo.Client.Windows.Desktop.Windows;

namespace SoldaTo.Client.Windows.Desktop.ClientBLL
{
    public class ServerIsNotAvailableGUIHandler
    {
        private static object _lockProcess = new object();
        /// <summary>
        /// Non-null exactly while a window is owned by this handler. Each close path sets it back
        /// to null so the next Run can create a new one.
        /// </summary>
        private NetworkDownMessageBox _networkDownWindow = null;
        private bool _isPaused;
        /// <summary>
        /// Set when Pause is chosen and when HideWindow closes a window. It is read only while
        /// paused.
        /// </summary>
        private DateTime _lastServerRequest;

        public async void Run()
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // locking directly causes a dead lock on the Window UI
                if (_networkDownWindow == null)
                {
                    if (_isPaused == true)
                    {
                        // If paused allow every request only 30 seconds after it is paused
                        if (((DateTime.Now - _lastServerRequest).TotalSeconds < 30))
                        {
                            return;
                        }
                    }
                    _isPaused = false;
                    _networkDownWindow = new NetworkDownMessageBox();
                    _networkDownWindow.Title = "SoldaTo";
                    _networkDownWindow.IsShownToUser = true;
                    _networkDownWindow.Topmost = true;
                    _networkDownWindow.LogOff += () =>
                    {
                        Log.LogWarning("ServerIsNotAvailableGUIHandler: LogOff selected");
                        _mainWindow.ShowMessageAndLogOffClient("Can't connect to server. Network or Server unavailable");
                        _networkDownWindow.Close();
                        _networkDownWindow = null;
                    };
                    _networkDownWindow.Retry += () =>
                    {
                        Log.LogWarning("ServerIsNotAvailableGUIHandler: Retry selected");
                        _networkDownWindow.Message = "Testing your connection...";
                        _networkDownWindow.Cursor = System.Windows.Input.Cursors.Wait;
                        // This check runs on the UI thread, so the window waits for it with the
                        // wait cursor shown.
                        if (_mainWindow.ServerIsAccessible() == true)
                        {
                            _networkDownWindow.Close();
                            _mainWindow.RefreshExplorer();
                            _networkDownWindow = null;
                        }
                        else
                        {
                            _networkDownWindow.Message = "Unable to connect to SoldaTo, the Network or Server is Unavailable. Do you want to Retry or Log Off?";
                            _networkDownWindow.Cursor = null;
                        }
                    };
                    // Pause drops the reference without calling Close here and starts the
                    // 30-second quiet period checked in Run.
                    _networkDownWindow.Pause += () =>
                    {
                        _isPaused = true;
                        _lastServerRequest = DateTime.Now;
                        _networkDownWindow = null;
                        Log.LogWarning("ServerIsNotAvailableGUIHandler: Pause selected");
                    };
                    _networkDownWindow.Message = "Unable to connect to SoldaTo, the Network or Server is Unavailable. Do you want to Retry or Log Off?";
                    _networkDownWindow.Show();
                }
            });
        }
        public async void HideWindow()
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (_networkDownWindow != null)
                {
                    _networkDownWindow.Close();
                    _mainWindow.RefreshExplorer();
                    _networkDownWindow = null;
                    // Does not change _isPaused, so it cannot start a quiet period.
                    _lastServerRequest = DateTime.Now;
                }
            });
        }
        /// <summary>
        /// Set only by the constructor. The Retry and LogOff handlers and HideWindow call into it.
        /// </summary>
        private MainWindow _mainWindow;

        public ServerIsNotAvailableGUIHandler( MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        public void Reset() 
        {
            _isPaused = false;
            // MinValue makes the elapsed time in Run far above 30 seconds, so the next Run shows a
            // window at once, even if a pause is set again.
            _lastServerRequest = DateTime.MinValue;
        }
    }
}
