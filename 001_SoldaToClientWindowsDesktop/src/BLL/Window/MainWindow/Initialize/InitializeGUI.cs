/*
 * Fills the login window's controls from one of three sources and then, when a main window was
 * given, sets its title, colors, logo and taskbar menu. When Remember me is checked and
 * UseGlobalConfig starts with "no", Run takes saved user settings with command-line overrides;
 * otherwise it takes app config with the same drive and server overrides. A UseGlobalConfig value
 * starting with "yes" then overwrites most of those fields from app config and writes some choices
 * back to user settings. Both constructors only store references, and all the work happens in Run.
 */
using AlviZa.LogServiceBLL;
using SoldaTo.Client.Windows.Desktop.Controls;
using SoldaTo.Client.Windows.Desktop.Properties;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO.Packaging;
using System.Security.Principal;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SoldaTo.Client.Windows.Desktop.ElleVio.UI;
using SoldaTo.Client.Windows.Desktop.GUI;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.Initialize
{
    public class InitializeGUI
    {
        private SoldaTo.Client.Windows.Desktop.MainWindow _mainWindow;
        private CheckBox rememberMeCheckBox, mapAtStartupCheckBox;
        private RadioButton useMyCurrentLoginRadioButton,
            useFollowingLoginRadioButton;
        private PasswordBox passwordBoxPassword;
        private TextBox textBoxUsername, driveLetterTextBox;
        private WatermarkTextBox textBoxMwdServerName;
        private string argCurrent, argDrive, argServer;
        private bool _launchedViaCommandLine;
        private string version;
        private System.Collections.Generic.List<string> driveLettersList;
        private char newChar;
        IGUIConfig _guiConfig; 

        /// <summary>
        /// Copies the needed controls out of the main window, so Run uses the same fields whichever
        /// constructor was used.
        /// </summary>
        public InitializeGUI(SoldaTo.Client.Windows.Desktop.MainWindow mainWindow, string argCurrent, string argDrive, string argServer, bool launchedViaCommandLine, List<string> driveLettersList, ref char newChar, string version, IGUIConfig guiConfig)
        {
            _mainWindow = mainWindow;

            rememberMeCheckBox = mainWindow.rememberMeCheckBox;
            mapAtStartupCheckBox = mainWindow.mapAtStartupCheckBox;
            useMyCurrentLoginRadioButton = mainWindow.useMyCurrentLoginRadioButton;
            useFollowingLoginRadioButton = mainWindow.useFollowingLoginRadioButton;
            passwordBoxPassword = mainWindow.passwordBoxPassword;
            textBoxUsername = mainWindow.textBoxUsername;
            driveLetterTextBox = mainWindow.driveLetterTextBox;
            textBoxMwdServerName = mainWindow.textBoxMwdServerName;

            this.argCurrent = argCurrent;
            this.argDrive = argDrive;
            this.argServer = argServer;
            _launchedViaCommandLine = launchedViaCommandLine;
            this.driveLettersList = driveLettersList;
            // newChar is passed by ref, but only its value is copied here. Later assignments in
            // Run change this field, not the caller's variable.
            this.newChar = newChar;
            this.version = version;
            this._guiConfig = guiConfig;
        }

        /// <summary>
        /// This overload sets no main window, version or GUI config, and Run skips the window
        /// setup for it.
        /// </summary>
        public InitializeGUI(CheckBox rememberMeCheckBox, CheckBox mapAtStartupCheckBox, RadioButton useMyCurrentLoginRadioButton,
            RadioButton useFollowingLoginRadioButton, PasswordBox passwordBoxPassword, TextBox textBoxUsername, TextBox driveLetterTextBox,
            WatermarkTextBox textBoxMwdServerName, string argCurrent, string argDrive, string argServer, bool launchedViaCommandLine, List<string> driveLettersList, ref char newChar)
        {
            this.rememberMeCheckBox = rememberMeCheckBox;
            this.mapAtStartupCheckBox = mapAtStartupCheckBox;
            this.useMyCurrentLoginRadioButton = useMyCurrentLoginRadioButton;
            this.useFollowingLoginRadioButton = useFollowingLoginRadioButton;
            this.passwordBoxPassword = passwordBoxPassword;
            this.textBoxUsername = textBoxUsername;
            this.driveLetterTextBox = driveLetterTextBox;
            this.textBoxMwdServerName = textBoxMwdServerName;
            this.argCurrent = argCurrent;
            this.argDrive = argDrive;
            this.argServer = argServer;
            _launchedViaCommandLine = launchedViaCommandLine;
            this.driveLettersList = driveLettersList;
            this.newChar = newChar;

        }

        public void Run()
        {

            // IsChecked is a nullable bool, so a null state counts as unchecked. StartsWith is
            // case-sensitive, so a value of "No" falls to the app-config branch.
            if (rememberMeCheckBox.IsChecked == true && Properties.Settings.Default.UseGlobalConfig.StartsWith("no"))
            {
                mapAtStartupCheckBox.IsChecked = Properties.Settings.Default.MapOnStartup;
                // A non-empty argCurrent overrides the saved choice and must be exactly "True" to
                // select the current login. Any other text, such as "true", selects the
                // following-login button.
                useMyCurrentLoginRadioButton.IsChecked = string.IsNullOrEmpty(argCurrent) ? Properties.Settings.Default.UseMyCurrentLogin : (argCurrent == "True");
                useFollowingLoginRadioButton.IsChecked = string.IsNullOrEmpty(argCurrent) ? !Properties.Settings.Default.UseMyCurrentLogin : !(argCurrent == "True");
                try
                {
                    // A null or blank stored password skips decryption and leaves the box
                    // unchanged. A decryption error is logged and clears the box instead.
                    if (Properties.Settings.Default.Password != null && SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.Password.Trim().Length > 0)
                    {
                        DataProtection dataProtection = new DataProtection();
                        passwordBoxPassword.Password = dataProtection.Unprotect(Properties.Settings.Default.Password);
                    }
                }
                catch (Exception e)
                {
                    Log.LogException(string.Format("Can not decrypt password. {0}", e.ToString()));
                    passwordBoxPassword.Password = string.Empty;
                }

                textBoxUsername.Text = Properties.Settings.Default.Username;
                driveLetterTextBox.Text = string.IsNullOrEmpty(argDrive) ? Properties.Settings.Default.DriveLetter : argDrive;
                driveLettersList.Add(driveLetterTextBox.Text);
                // The drive text must be non-empty here, because indexing [0] on an empty string
                // throws.
                newChar = driveLetterTextBox.Text[0];
                textBoxMwdServerName.RemoveWatermak();
                textBoxMwdServerName.Text = string.IsNullOrEmpty(argServer) ? Properties.Settings.Default.ServerURL : argServer;
            }
            else
            {
                // Only the exact app setting "True" selects the current login. A missing key, or
                // "true", selects the other button.
                useMyCurrentLoginRadioButton.IsChecked = (ConfigurationManager.AppSettings["UseMyCurrentLogin"] == "True") ? true : false;
                useFollowingLoginRadioButton.IsChecked = (ConfigurationManager.AppSettings["UseMyCurrentLogin"] == "True") ? false : true;
                driveLetterTextBox.Text = string.IsNullOrEmpty(argDrive) ? ConfigurationManager.AppSettings["DriveLetter"] : argDrive;
                driveLettersList.Add(driveLetterTextBox.Text);
                newChar = driveLetterTextBox.Text[0];
                // A server name entered on the command line wins over app config.
                textBoxMwdServerName.RemoveWatermak();
                textBoxMwdServerName.Text = string.IsNullOrEmpty(argServer) ? ConfigurationManager.AppSettings["ServerURL"] : argServer;
                // A command-line launch takes the username saved in user settings instead of the
                // app config value.
                if(_launchedViaCommandLine)
                {
                    textBoxUsername.Text = Properties.Settings.Default.Username;
                }
                else
                {
                    var usersplit = ConfigurationManager.AppSettings["Username"].Split('\\');

                    if (usersplit.Length == 2)
                        textBoxUsername.Text = usersplit[1];
                    else
                        textBoxUsername.Text = usersplit[0];

                }

            }

            // This block runs after either branch above, so in global mode app config also
            // replaces the command-line server and drive values.
            if (Properties.Settings.Default.UseGlobalConfig.StartsWith("yes"))
            {
                textBoxMwdServerName.Text = ConfigurationManager.AppSettings["ServerURL"];
                useMyCurrentLoginRadioButton.IsChecked = (ConfigurationManager.AppSettings["UseMyCurrentLogin"] == "True") ? true : false;
                useFollowingLoginRadioButton.IsChecked = (ConfigurationManager.AppSettings["UseMyCurrentLogin"] == "True") ? false : true;
                // Convert.ToBoolean reads a missing key as false. Any text other than true or
                // false, in any case, throws FormatException.
                Properties.Settings.Default.UseMyCurrentLogin = Convert.ToBoolean(ConfigurationManager.AppSettings["UseMyCurrentLogin"]);
                if (ConfigurationManager.AppSettings["Username"].Length != 0)
                {
                    // The literal placeholder "username", in any case, means the current Windows
                    // account name, reduced to the part after the domain backslash. An empty
                    // setting leaves the username box unchanged.
                    if (ConfigurationManager.AppSettings["Username"].ToLower() == "username")
                    {
                        var username = WindowsIdentity.GetCurrent().Name;
                        var usersplit = username.Split('\\');
                        textBoxUsername.Text = usersplit.Length == 2 ? usersplit[1] : usersplit[0];
                    }
                    else
                        textBoxUsername.Text = ConfigurationManager.AppSettings["Username"];
                }
                // Global mode always clears the password box instead of restoring a saved
                // password.
                passwordBoxPassword.Password = string.Empty;
                driveLetterTextBox.Text = ConfigurationManager.AppSettings["DriveLetter"];
                driveLettersList.Add(driveLetterTextBox.Text);
                newChar = driveLetterTextBox.Text[0];
                // The key is read as "RemberMe". The (bool) cast below cannot fail, because
                // IsChecked was just set from a non-null bool.
                rememberMeCheckBox.IsChecked = Convert.ToBoolean(ConfigurationManager.AppSettings["RemberMe"]);
                Properties.Settings.Default.RememberMe = (bool)rememberMeCheckBox.IsChecked;
                mapAtStartupCheckBox.IsChecked = Convert.ToBoolean(ConfigurationManager.AppSettings["MapOnStartUp"]);
                Properties.Settings.Default.MapOnStartup = (bool)mapAtStartupCheckBox.IsChecked;
            }


            // The short constructor leaves _mainWindow null, so in that case only the field values
            // above are applied.
            if (_mainWindow == null)
                return;

            _mainWindow.Title = string.Format("MWD Client for Windows - {0}", version);
            _mainWindow.titleLabel.Content = "";

            var myResourceAssemblyname = PackUriHelper.UriSchemePack;
            var iconUri = new Uri(String.Format("pack://application:,,,{0}", "/Images/MWD64.ico"), UriKind.RelativeOrAbsolute);
            var bc = new BrushConverter();
            _mainWindow.Background = (Brush)bc.ConvertFrom("#FFDCE5E8");
            // The logo comes from a new CustomUI, which replaces the guiConfig passed to the
            // constructor.
            _guiConfig = new CustomUI();
            _mainWindow.logoImage.Source = _guiConfig.LoginLogo;
            _mainWindow.taskbarIcon.ToolTipText = "SoldaTo";
            _mainWindow.taskbarIcon.IconSource = BitmapFrame.Create(iconUri);
            var menuItem = (MenuItem)_mainWindow.taskbarMenu.Items[0];
            menuItem.Header = "SoldaTo";

            // Menu items are found by position: index 0 is relabelled and enabled, and the second
            // child of index 3 shows the log level. The casts throw if those positions hold
            // something other than a MenuItem, so any reordering of the taskbar menu must keep
            // these indexes in step.
            var tools = (MenuItem)_mainWindow.taskbarMenu.Items[3];
            var level = (MenuItem)tools.Items[1];
            // The level item is checked only when the saved level equals DEBUG.
            if (Properties.Settings.Default.LogLevel == (int)LogLevel.DEBUG)
            {
                level.IsChecked = true;
            }
            else
            {
                level.IsChecked = false;
            }

            var menuItem2 = (MenuItem)_mainWindow.taskbarMenu.Items[0];
            menuItem2.IsEnabled = true;
        }
    }
}
