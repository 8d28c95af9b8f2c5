/*
 * A login dialog that fills in the current Windows user name without its domain part, passes the
 * typed name and password to LoginOfficeFile on the server object set through Ralteza, and reports
 * back through SessionId and Result. Closing is cancelled, so the window is only ever hidden and
 * the same instance can be shown again. Every exit path clears the password box. button_Click
 * calls through _ralteza, so Ralteza must be set before the button or Return is used.
 */
using SoldaTo.Client.Windows.Desktop.BLL;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Security.Principal;

namespace SoldaTo.Client.Windows.Desktop
{
    /// <summary>
    /// Interaction logic for ConfirmLogin.xaml
    /// </summary>
    public partial class ConfirmLogin : Window
    {
        private MwdServer _ralteza;
        private string _sessionId;
        private bool _result;

        public MwdServer Ralteza
        {
            set
            {
                this._ralteza = value;
            }
        }

        public string SessionId
        {
            get
            {
                return this._sessionId;
            }
        }

        public bool Result
        {
            get
            {
                return this._result;
            }
        }

        public ConfirmLogin()
        {
            InitializeComponent();
            this._sessionId = string.Empty;

            var converter = new System.Windows.Media.BrushConverter();
            this.Background = (Brush)converter.ConvertFrom("#FFDCE5E8");

            Color hoverColor = (Color)ColorConverter.ConvertFromString("#FF1154A5");
            Color mouseLeaveColor = (Color)ColorConverter.ConvertFromString("#FFDCE5E8");
            btnLogin.Background = new SolidColorBrush(hoverColor);
            btnLogin.Foreground = Brushes.White;

            txtPassword.Focus();
            string username = WindowsIdentity.GetCurrent().Name;
            string[] parts = username.Split('\\');
            username = parts.Length == 2 ? parts[1] : username;
            txtUsername.Text = username;
        }

        void button_Click(object sender, RoutedEventArgs e)
        {
            _sessionId = _ralteza.LoginOfficeFile(txtUsername.Text, txtPassword.Password);
            // Result is set true once LoginOfficeFile returns, whatever session id it gave back.
            _result = true;
            Visibility = Visibility.Hidden;
            txtPassword.Password = string.Empty;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close keeps the window alive for the next login; Result false tells
            // the caller the dialog was dismissed.
            e.Cancel = true;
            _result = false;
            Visibility = Visibility.Hidden;
            txtPassword.Password = string.Empty;
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Return goes through the same path as the login button.
                button_Click(sender, new RoutedEventArgs());
            }
        }
    }
}
