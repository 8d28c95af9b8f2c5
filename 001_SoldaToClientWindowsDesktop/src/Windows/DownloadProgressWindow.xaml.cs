/*
 * Shows a download's progress in a window: SetProgress fills the bar, and the bar and info label
 * are exposed so callers can change them directly.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace SoldaTo.Client.Windows.Desktop.Windows
{
    /// <summary>
    /// Interaction logic for DownloadProgressWindow.xaml
    /// </summary>
    public partial class DownloadProgressWindow : Window
    {
        public DownloadProgressWindow()
        {
            InitializeComponent();
        }

        public void SetProgress(int percentageProgress)
        {
            // Values above 100 are clamped to 100; values below zero are passed through unchanged.
            if (percentageProgress > 100)
                percentageProgress = 100;

            _downloadProgressBar.Value = percentageProgress;
        }

        public ProgressBar progressBarControl
        {
            get { return _downloadProgressBar; }
        }

        public Label LabelControl
        {
            get
            {
                return _lblInfo;
            }
        }
    }
}
