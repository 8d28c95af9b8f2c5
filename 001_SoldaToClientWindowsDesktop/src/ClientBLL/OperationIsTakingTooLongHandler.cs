/*
 * Shows a Continue/Cancel message box for a directory path and turns the clicked button into a
 * result that tells the caller whether to cancel the operation. Run uses the synchronous
 * Dispatcher.Invoke, so a caller on a worker thread blocks until the modal box is closed. Open
 * boxes are kept in a dictionary keyed by path, so only one box per path is shown. CloseDialog and
 * CloseAllWindows close boxes from outside and drop their entries.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using AlviZa.LogServiceBLL;
using AlviZa.SoldaToServerBLL.Events.Models;
using SoldaTo.Client.Windows.Desktop.Windows;
using SoldaTo.Client.Windows.Desktop.Windows.MessageBoxBLL;

namespace SoldaTo.Client.Windows.Desktop.ClientBLL
{
    public class OperationIsTakingTooLongHandler
    {
        private delegate OperationIsTakingTooLongResult myNewDelegate(string s1, string s2);
        /// <summary>
        /// Holds the box currently shown for each directory path. An entry exists only while that
        /// box is open or until it is closed from outside.
        /// </summary>
        private Dictionary<string, IMwdMessageBox> _openWindows = new Dictionary<string, IMwdMessageBox>();

        public OperationIsTakingTooLongResult Run(string directoryPath, string message)
        {
            // Marshals onto the UI thread and waits there, because the box is a WPF window and
            // must be created on the dispatcher thread.
            return (OperationIsTakingTooLongResult)Application.Current.Dispatcher.Invoke((myNewDelegate)((s1, s2) =>
            {
                return ShowDialog(s1, s2);
            }), directoryPath, message);
        }
        private OperationIsTakingTooLongResult ShowDialog(string directoryPath, string message)
        {
            if (_openWindows.ContainsKey(directoryPath) == false)
            {
                var messageWindow = new MwdMessageBox()
                {
                    WindowTitle = "SoldaTo",
                    Message = message,
                    Button1 = "Continue",
                    Button2 = "Cancel",
                    MessageWindowIcon = MessageBoxWpf.SHSTOCKICONID.SIID_INFO
                };
                // Registered before the modal call. While ShowDialog runs its nested message loop,
                // another Invoke for the same path can reach this method, and it must see the
                // entry.
                _openWindows.Add(directoryPath, messageWindow);
                messageWindow.ShowDialog();
                if (messageWindow != null)
                {
                    string result = messageWindow.ButtonClicked;
                    messageWindow = null;
                    _openWindows.Remove(directoryPath);
                    // Any button text other than "Continue" cancels the operation.
                    if ((result as string).Equals("Continue"))
                    {
                        return (new OperationIsTakingTooLongResult() { CancelOperation = false });
                    }
                    else
                    {
                        return (new OperationIsTakingTooLongResult() { CancelOperation = true });
                    }
                }
            }
            // Reached when a box for this path is already open. The second request does not wait
            // for the user and lets the operation go on.
            return (new OperationIsTakingTooLongResult() { CancelOperation = false });
        }
        public void CloseDialog(string directoryPath)
        {
            // The null-conditional calls make this do nothing when no WPF application or
            // dispatcher is available.
            Application.Current?.Dispatcher?.Invoke((Action<string>)((path) =>
            {
                CloseWindow(path);
            }), directoryPath);
        }
        private void CloseWindow(string directoryPath)
        {
            if (_openWindows.ContainsKey(directoryPath))
            {
                var window = _openWindows[directoryPath];
                if (window != null)
                {
                    window.CloseDialog();
                }
                window = null;

                _openWindows.Remove(directoryPath);
            }
        }
        /// <summary>
        /// Runs on the calling thread without the Dispatcher, unlike CloseDialog.
        /// </summary>
        public void CloseAllWindows()
        {
            foreach (KeyValuePair<string, IMwdMessageBox> window in _openWindows)
            {
                window.Value.CloseDialog();
            }
            _openWindows.Clear();
        }
    }
}
