using System;
using System.Windows;

namespace SoldaTo.Client.Windows.Desktop.Windows
{
    /// <summary>
    /// The "server not available" window: its buttons raise Retry, Pause and LogOff, and the
    /// handler that shows it decides what each does. Pause also closes the window.
    /// </summary>
    public partial class NetworkDownMessageBox : Window
    {
        public event Action Retry;
        public event Action Pause;
        public event Action LogOff;

        public NetworkDownMessageBox()
        {
            InitializeComponent();
        }

        public bool IsShownToUser { get; set; }

        public string Message
        {
            get { return messageText.Text; }
            set { messageText.Text = value; }
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            Retry?.Invoke();
        }

        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            Pause?.Invoke();
            Close();
        }

        private void LogOffButton_Click(object sender, RoutedEventArgs e)
        {
            LogOff?.Invoke();
        }
    }
}
