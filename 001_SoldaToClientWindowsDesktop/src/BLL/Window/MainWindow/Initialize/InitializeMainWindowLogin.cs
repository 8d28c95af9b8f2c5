/*
 * Sets up the login area for the server URL currently entered. With no URL, only the Connect
 * button is offered. Otherwise it asks the server for its authentication modes, its e-mail user
 * name rule and its drive-letter support, stores them in the application settings, and shows
 * either the user name and password form or an SSO-only login. Run reports success unless the
 * server cannot be initialized or throws; then Message carries the reason. The two ref flags are
 * copied into fields, so setting onSilentErrorHasHappened here leaves the caller's variable
 * unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using SoldaTo.Client.Windows.Desktop.Properties;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.Initialize
{
    using SoldaTo.Client.Windows.Desktop.Controls;

    public class InitializeMainWindowLogin
    {
        private WatermarkTextBox textBoxServerUrl;
        private Button buttonLogin;
        private Button buttonConnect;
        private TextBox textBoxUsername;
        private PasswordBox passwordBoxPassword;
        private Label labelUsername;
        private Label labelDrive;
        private TextBox textBoxDriveLetter;
        private System.Windows.Controls.Primitives.ScrollBar scrollBar;
        private bool launchedViaCommandLine;
        private bool onSilentErrorHasHappened;
        private CheckBox rememberMeCheckBox;
        private string _serverVersion;

        public InitializeMainWindowLogin(
            WatermarkTextBox textBoxServerUrl, 
            Button buttonLogin, 
            Button buttonConnect, 
            TextBox textBoxUsername, 
            PasswordBox passwordBoxPassword, 
            Label labelUsername, 
            Label labelDrive, 
            TextBox textBoxDriveLetter, 
            System.Windows.Controls.Primitives.ScrollBar scrollBar, 
            ref bool launchedViaCommandLine, 
            ref bool onSilentErrorHasHappened,
            CheckBox rememberMeCheckBox,
            string serverVersion
            )
        {
            this.textBoxServerUrl = textBoxServerUrl;
            this.buttonLogin = buttonLogin;
            this.buttonConnect = buttonConnect;
            this.textBoxUsername = textBoxUsername;
            this.passwordBoxPassword = passwordBoxPassword;
            this.labelUsername = labelUsername;
            this.labelDrive = labelDrive;
            this.textBoxDriveLetter = textBoxDriveLetter;
            this.scrollBar = scrollBar;
            this.launchedViaCommandLine = launchedViaCommandLine;
            this.onSilentErrorHasHappened = onSilentErrorHasHappened;
            this.rememberMeCheckBox = rememberMeCheckBox;
            _serverVersion = serverVersion;
        }

        public OperationResult<bool> Run()
        {
            // Starts as success; only the two server failure paths below change it.
            OperationResult<bool> operationResult = new OperationResult<bool>();
            operationResult.Result = true;
            operationResult.Message = string.Empty;
            operationResult.Success = true;

            // Without a URL nothing can be asked of the server, so the credential fields stay
            // disabled until Connect is used.
            if (string.IsNullOrEmpty(textBoxServerUrl.Text))
            {
                buttonLogin.Visibility = Visibility.Hidden;
                buttonConnect.Visibility = Visibility.Visible;
                textBoxUsername.IsEnabled = false;
                passwordBoxPassword.IsEnabled = false;
            }
            else
            {
                SupportedAuths supportedAuths = null;
                bool requireEmailAsUserName = false;
                bool supportsMultipleDriveLetters = false;
                try
                {
                    var server = new MwdServer(textBoxServerUrl.Text, false, _serverVersion);

                    // An uninitialized server returns its own message with no message box, unlike
                    // the exception path below.
                    if (!server.Initialized.Result)
                    {
                        if (launchedViaCommandLine)
                        {
                            onSilentErrorHasHappened = true;
                        }
                        operationResult.Message = server.Initialized.Message;
                        operationResult.Result = false;
                        operationResult.Success = false;
                        return operationResult;
                    }

                    supportedAuths = server.GetSupportedAuths();
                    requireEmailAsUserName = server.RequiresEmailAsUsername();
                    supportsMultipleDriveLetters = server.SupportsMultipleDriveLetters();
                }
                catch (Exception ex)
                {
                    if (launchedViaCommandLine)
                    {
                        onSilentErrorHasHappened = true;
                    }
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    AlviZa.LogServiceBLL.Log.LogException(ex, "");
                    operationResult.Message = ex.Message;
                    operationResult.Result = false;
                    operationResult.Success = false;
                    return operationResult;
                }

                // Reached only after the try block succeeded, so supportedAuths is set here.
                Settings.Default.ADFSEnabled = supportedAuths.ADFSEnabled;
                Settings.Default.ADFSRequired = supportedAuths.ADFSRequired;
                Settings.Default.SAMLEnabled = supportedAuths.SAMLEnabled;
                Settings.Default.SAMLRequired = supportedAuths.SAMLRequired;
                Settings.Default.UseCustomLoginProvider = supportedAuths.UseCustomLoginProvider;
                Settings.Default.SupportsMultipleDriveLetters = supportsMultipleDriveLetters;
                Settings.Default.Save();

                // The plain form appears only when no custom provider, ADFS or SAML is required;
                // merely enabled SSO still allows it.
                if (!supportedAuths.UseCustomLoginProvider && !supportedAuths.ADFSRequired && !supportedAuths.SAMLRequired)
                {
                    buttonLogin.Visibility = Visibility.Visible;
                    buttonConnect.Visibility = Visibility.Hidden;
                    buttonLogin.Content = "Login";
                    textBoxUsername.IsEnabled = true;
                    passwordBoxPassword.IsEnabled = true;
                }
                else
                {
                    buttonLogin.Visibility = Visibility.Visible;
                    buttonConnect.Visibility = Visibility.Hidden;
                    Console.WriteLine("robin");
                    // Reads the setting just copied from supportedAuths, so it matches the
                    // server's answer.
                    buttonLogin.Content = Settings.Default.UseCustomLoginProvider
                        ? "Login with Microsoft" :
                            "Login with SSO";
                    // In SSO mode, typed credentials and remember-me are cleared or locked so they
                    // cannot be submitted.
                    textBoxUsername.Text = string.Empty;
                    textBoxUsername.IsEnabled = false;
                    passwordBoxPassword.Password = string.Empty;
                    passwordBoxPassword.IsEnabled = false;
                    rememberMeCheckBox.IsEnabled = false;
                }

                labelUsername.Content = requireEmailAsUserName ? "Email Address:" : "      Username:";
                // Runs after both branches, so the button text finally shown is decided here by
                // the e-mail rule alone.
                buttonLogin.Content = requireEmailAsUserName ? "Login with email" : "Login";
                // Multiple drive letter support hides the single drive-letter label, box and
                // scroll bar together.
                labelDrive.Visibility = (supportsMultipleDriveLetters) ? Visibility.Hidden : Visibility.Visible;
                textBoxDriveLetter.Visibility = (supportsMultipleDriveLetters) ? Visibility.Hidden : Visibility.Visible;
                scrollBar.Visibility = (supportsMultipleDriveLetters) ? Visibility.Hidden : Visibility.Visible;
            }
            return operationResult;
        }
    }
}
