/*
 * A WPF dialog with a title, a message, a stock icon and two buttons whose captions the caller
 * sets. After ShowDialog returns, the caller compares ButtonClicked with those captions to learn
 * the choice.
 */
using System.Windows;
using System.Windows.Controls;
using SoldaTo.Client.Windows.Desktop.Windows.MessageBoxBLL;

namespace SoldaTo.Client.Windows.Desktop.Windows
{
    /// <summary>
    /// A question with two buttons; ButtonClicked holds the text of the one pressed, and stays
    /// empty when the window is closed otherwise (CloseDialog, the title bar).
    /// </summary>
    public partial class MwdMessageBox : Window, IMwdMessageBox
    {
        public MwdMessageBox()
        {
            InitializeComponent();
        }

        public string WindowTitle
        {
            get { return Title; }
            set { Title = value; }
        }

        public string Message
        {
            get { return messageText.Text; }
            set { messageText.Text = value; }
        }

        public string Button1
        {
            get { return (string)button1.Content; }
            set { button1.Content = value; }
        }

        public string Button2
        {
            get { return (string)button2.Content; }
            set { button2.Content = value; }
        }

        public MessageBoxWpf.SHSTOCKICONID MessageWindowIcon
        {
            // The enum's numeric value goes to StockIcon.Load as the icon id.
            set { iconImage.Source = StockIcon.Load((int)value); }
        }

        public string ButtonClicked { get; private set; } = string.Empty;

        public void CloseDialog()
        {
            Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The pressed button's caption becomes the result, so two equal captions would give
            // the same answer.
            ButtonClicked = (string)((Button)sender).Content;
            Close();
        }
    }
}
