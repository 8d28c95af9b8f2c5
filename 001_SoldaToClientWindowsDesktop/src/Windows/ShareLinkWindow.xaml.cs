/*
 * A WPF dialog that shows a web link and a drive link, letting the user copy either one to the
 * clipboard or open a mail message containing it. Each action handler sets Result to true and
 * hides the window. Closing the window also only hides it, so the caller can read Result
 * afterwards and reuse the instance. The two link setters enable or reveal the matching buttons,
 * so they should be set before the window is shown.
 */
using System.Windows;

namespace SoldaTo.Client.Windows.Desktop.Windows
{
    public partial class ShareLinkWindow : Window
    {
        private bool _result;

        public bool Result => _result;

        public string WebLink
        {
            set
            {
                txtWebLink.Text = value;
                // The text box is checked rather than the value, so a null or empty link disables
                // both web-link buttons.
                if (string.IsNullOrEmpty(txtWebLink.Text))
                {
                    button.IsEnabled = false;
                    button_Copy2.IsEnabled = false;
                }
                else
                {
                    button.IsEnabled = true;
                    button_Copy2.IsEnabled = true;
                }
            }
        }

        public string DriveLink
        {
            set
            {
                // Values starting with "::{" are kept as they are. Other values have their spaces
                // escaped, so "my file.txt" becomes "my%20file.txt".
                string formatted = value.StartsWith("::{") ? value : value.Replace(" ", "%20");
                txtDriveLink.Text = formatted;

                // Setting any drive link reveals these controls, and nothing in this class hides
                // them again.
                button_Copy1.Visibility = Visibility.Visible;
                button_Copy3.Visibility = Visibility.Visible;
                lblCopyFileLink.Visibility = Visibility.Visible;
                lblEmailFileLink.Visibility = Visibility.Visible;
            }
        }

        public ShareLinkWindow()
        {
            InitializeComponent();
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(txtWebLink.Text);
            _result = true;
            Visibility = Visibility.Hidden;
        }

        private void button_Mail_Click(object sender, RoutedEventArgs e)
        {
            // UrlEncode keeps characters such as & or ? in the link from breaking the mailto
            // query. Process.Start then passes the mailto URI to the system handler.
            string body = System.Web.HttpUtility.UrlEncode(txtWebLink.Text);
            string emailLink = string.Format("mailto:{0}?Subject={1}&Body={2}", string.Empty, "Share", body);
            System.Diagnostics.Process.Start(emailLink);
            _result = true;
            Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// This handler confirms and hides the window without copying anything.
        /// </summary>
        private void button_Copy_Click(object sender, RoutedEventArgs e)
        {
            _result = true;
            Visibility = Visibility.Hidden;
        }

        private void button_Copy1_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(txtDriveLink.Text);
            _result = true;
            Visibility = Visibility.Hidden;
        }

        private void button_Copy1_Mail_Click(object sender, RoutedEventArgs e)
        {
            string body = System.Web.HttpUtility.UrlEncode(txtDriveLink.Text);
            string emailLink = string.Format("mailto:{0}?Subject={1}&Body={2}", string.Empty, "Share", body);
            System.Diagnostics.Process.Start(emailLink);
            _result = true;
            Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The close is cancelled and the window is hidden, so the instance survives. Result is
        /// left unchanged and stays false unless an action already set it.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Visibility = Visibility.Hidden;
            e.Cancel = true;
        }
    }
}
