using System.Windows;
using SoldaTo.Client.Windows.Desktop.Windows.MessageBoxBLL;

namespace SoldaTo.Client.Windows.Desktop.Windows
{
    /// <summary>
    /// A notice with a stock icon, an OK button and "Don't show this message again"
    /// (DontShowThisWindow, read after ShowDialog).
    /// </summary>
    public partial class MessageBoxWpf : Window
    {
        /// <summary>
        /// The shell's stock icons the message windows show (values of the Windows SHSTOCKICONID).
        /// </summary>
        public enum SHSTOCKICONID
        {
            SIID_INFO = 79,
            SIID_ERROR = 80,
            SIID_INTERNET = 104
        }

        public MessageBoxWpf()
        {
            InitializeComponent();
        }

        public string Message
        {
            get { return messageText.Text; }
            set { messageText.Text = value; }
        }

        public SHSTOCKICONID MessageWindowIcon
        {
            set { iconImage.Source = StockIcon.Load((int)value); }
        }

        public bool DontShowThisWindow
        {
            get { return dontShowCheckBox.IsChecked == true; }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
