/*
 * Routed event data carrying a ShowExitMessageBox flag. The base constructor leaves RoutedEvent
 * unset, so it must be assigned before RaiseEvent.
 */
using System.Windows;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.RoutedEventArgs
{
    public class ExitRoutedEventArgs : System.Windows.RoutedEventArgs
    {

        private bool _showExitMessageBox;

        public bool ShowExitMessageBox
        {
            get { return _showExitMessageBox; }
            set { _showExitMessageBox = value; }
        }


        public ExitRoutedEventArgs(bool showExitMessageBox)
        {
            _showExitMessageBox = showExitMessageBox;
        }
    }
}
