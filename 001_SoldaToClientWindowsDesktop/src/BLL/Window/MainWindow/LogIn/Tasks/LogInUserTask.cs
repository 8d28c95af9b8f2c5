/*
 * Signs a user in to a server and returns the resulting User, or null when the sign-in is
 * cancelled or refused. When any of three settings flags is on, a single sign-on window supplies
 * the user and session, with a Duo prompt if the window yields no session. Otherwise the stored
 * username and password go to the server's Login. If that call throws, a probe of the server's API
 * classifies the failure so the right error message can be shown. In both paths the returned
 * User's password and error messages are checked last, and any blocking one shows a message box
 * and turns the result into null.
 */
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using SoldaTo.Client.Windows.Desktop.Properties;
using SoldaTo.Client.Windows.Desktop.Views;
using SoldaTo.Client.Windows.Desktop.Windows;
using AlviZa;
using AlviZa.LogServiceBLL;
using AlviZa.MwdServerBLL;
using AlviZa.MwdSystemBLL;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Windows;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks
{
    /// <summary>
    /// Run resolves to null in every failure case, so callers must treat null as "not logged in"
    /// rather than as an error; exceptions only escape from code outside the inner catch blocks.
    /// </summary>
    public class LogInUserTask : BaseTask<Task<User>>
    {
        /// <summary>
        /// The username and password are read only in the direct-login path; the single sign-on
        /// path ignores them and takes its identity from the login window.
        /// </summary>
        private string _username { get; }
        private string _password { get; }
        private MwdServer _server { get; }

        public LogInUserTask(MwdServer server, string username, string password)
        {
            _server = server;
            _username = username;
            _password = password;
        }

        public override async Task<User> Run()
        {
            // These flags are set only inside the direct-login catch block and are read after both
            // paths to pick the message for a null user. Because _serverState starts as Reachable,
            // a null user from the single sign-on path falls through to the generic "Can't
            // connect" message.
            var _serverState = ServerState.Reachable;
            bool valid = false;
            bool requestTimeouted = false;
            bool noConnectivity = false;
            bool sslCertIssue = false;
            try
            {
                User u = null;
                // If any one of the three flags is true, the interactive window replaces the
                // username and password login.
                if (Settings.Default.UseCustomLoginProvider || Settings.Default.ADFSRequired || Settings.Default.SAMLRequired)
                {
                    var loginWindow = LoginSSOWindowFactory.Create(_server.MwdServerName, _server.ServerVersion);
                    loginWindow.Login();
                    // An empty username means the window produced no login, so the task returns
                    // null without showing a message.
                    if (string.IsNullOrEmpty(loginWindow.Username))
                    {
                        return null;
                    }

                    // No session from the window means Duo must supply one, using the URL-decoded
                    // username; any exception here is logged and leaves u null.
                    if (string.IsNullOrEmpty(loginWindow.SessionID))
                    {
                        try
                        {
                            AlviZa.MwdServerBLL.TwoFactorAuthSettings majorWorkDriveDuo = _server.GetTwoFactorAuthSettings();
                            string sessionId = string.Empty;
                            var twoFactor = new TwoFactorUniversalDuo(_server, HttpUtility.UrlDecode(loginWindow.Username));
                            if (twoFactor.Run())
                            {
                                sessionId = twoFactor.SessionId;
                            }

                            // A Duo prompt that fails or yields an empty session ends the login
                            // silently.
                            if (string.IsNullOrEmpty(sessionId))
                            {
                                return null;
                            }

                            u = await _server.GetUser(sessionId, HttpUtility.UrlDecode(loginWindow.Username));
                            // The user is flagged as Duo-protected, and its session is copied to
                            // the server object for the calls that follow.
                            u.SecureDuoRequired = true;
                            _server.SessionId = u.SessionId;
                        }
                        catch (System.Exception ex)
                        {
                            Log.LogException(ex, "");
                            u = null;
                        }
                    }
                    else
                    {
                        // The window already holds a session, so the user is fetched with it
                        // directly; _server.SessionId is not assigned in this branch.
                        u = await _server.GetUser(loginWindow.SessionID, HttpUtility.UrlDecode(loginWindow.Username));
                    }
                }
                else
                {
                    try
                    {
                        // Any exception from here on, including a FormatException from parsing
                        // ServerVersion below, is classified by the catch block.
                        u = await _server.Login(_username, _password, AppGlobals.Version,
                            Settings.Default.UseMyCurrentLogin);
                        AlviZa.MwdServerBLL.TwoFactorAuthSettings majorWorkDriveDuo = _server.GetTwoFactorAuthSettings();

                        Version minDuo = new Version("7.0.0.173");
                        Version serverVersion = new Version(_server.ServerVersion);
                        if (u.SecureDuoRequired)
                        {
                            var twoFactor = new TwoFactorUniversalDuo(_server, u.sAMAccountName);
                            if (serverVersion >= minDuo)
                            {
                                {
                                    // On success the Duo session replaces the user's session; on
                                    // failure the task status becomes Aborted, but u is kept and
                                    // still goes through the checks below.
                                    if (twoFactor.Run())
                                    {
                                        u.SetSessionId(twoFactor.SessionId);
                                    }
                                    else
                                    {
                                        _status = SoldaTo.Client.Windows.Desktop.ElleVio.Task.TaskStatus.Aborted;
                                    }
                                }
                            }
                            else
                            {
                                MessageBox.Show("Your login was unsuccessful.  The SoldaTo server you are connecting to requires an upgrade to support the Duo universal prompt.  Please contact your administrator for assistance.", "MWD Client for Windows", MessageBoxButton.OK, MessageBoxImage.Hand);
                                return null;
                            }
                        }
                        else if (majorWorkDriveDuo.Enabled && serverVersion < minDuo)
                        {
                            MessageBox.Show("Your login was unsuccessful.  The SoldaTo server you are connecting to requires an upgrade to support the Duo universal prompt.  Please contact your administrator for assistance.", "MWD Client for Windows", MessageBoxButton.OK, MessageBoxImage.Hand);
                            return null;
                        }

                        _server.SessionId = u.SessionId;

                    }
                    catch (Exception ex)
                    {
                        // Only the inner exception is inspected. A WebException whose status is a
                        // trust or secure-channel failure marks a certificate problem, and a "task
                        // was canceled" message marks a timeout. A WebException with any other
                        // status sets neither flag.
                        if (ex.InnerException is not null && ex.InnerException is WebException)
                        {
                            var webEx = ex.InnerException as WebException;
                            if (webEx.Status == WebExceptionStatus.TrustFailure || webEx.Status == WebExceptionStatus.SecureChannelFailure)
                            {
                                sslCertIssue = true;
                            }                            
                        }
                        else if (ex.InnerException is not null && ex.InnerException.Message.Contains("A task was canceled."))
                        {
                            requestTimeouted = true;
                            valid = false;
                        }


                        // The probe runs only when neither flag is set, and any non-empty response
                        // body counts as proof that the server answers.
                        if (!sslCertIssue && !requestTimeouted)
                        {
                            try
                            {
                                string url = String.Format("{0}/api/v1/user/login?username=testusername&password=testpassword", Settings.MwdApiBaseUrl(_server.MwdServerName));

                                var client = new WebClient();
                                var stream = client.OpenRead(url);
                                var reader = new StreamReader(stream);
                                var txResponse = reader.ReadToEnd();
                                valid = !string.IsNullOrEmpty(txResponse);
                            }
                            catch (Exception connectEx)
                            {
                                valid = false;
                                // DNS and connect failures are recognised only by their message
                                // text.
                                if (connectEx.Message.Contains("The remote name could not be resolved:") || connectEx.Message.Contains("Unable to connect to the remote server"))
                                    noConnectivity = true;
                            }
                        }

                        // Precedence is: reachable, then timeout, then no connectivity, then
                        // Error. For example, a timeout with a failed probe gives NotReachable,
                        // which leads to the generic connect message below rather than "Incorrect
                        // server URL".
                        if (valid)
                        {
                            _serverState = ServerState.Reachable;
                        }
                        else if (requestTimeouted)
                        {
                            _serverState = ServerState.NotReachable;
                        }
                        else if (noConnectivity)
                        {
                            _serverState = ServerState.noInternetConnection;
                        }
                        else
                        {
                            _serverState = ServerState.Error;
                        }
                    }
                }

                if (u != null)
                {
                    // The checks on a returned user run in order, and the first blocking one wins.
                    // An unapproved device shows the ID from GetDeviceId2 so an administrator can
                    // approve it.
                    if (u.PasswordMessage.Contains("Device is not authorized"))
                    {
                        var window = new DeviceNotApprovedWindow();
                        var deviceId = new MwdSystem().GetDeviceId2();
                        MessageBox.Show(string.Format($"Approval Required\n\nThis computer must be approved by your SoldaTo administrator before it can be used with SoldaTo.\n\nPlease contact your administrator and provide this ID to have your computer enabled for access\n\nDevice ID: " + deviceId), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return null;
                    }
                    // A session obtained with current Windows credentials is rejected when the
                    // user has no FQDN.
                    if (!string.IsNullOrEmpty(u.SessionId) && Settings.Default.UseMyCurrentLogin &&
                        string.IsNullOrEmpty(u.FQDN))
                    {
                        MessageBox.Show(string.Format($"Your UPN is empty in Active Directory, contact Administrator. Logging in using 'Use my current credentials' is not supported!"), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return null;
                    }
                    else if(string.IsNullOrEmpty(u.SessionId) && !string.IsNullOrEmpty(u.sAMAccountName) && u.sAMAccountName.ToLower() == "correctcredentials" && u.ErrorMessage.StartsWith("Unable to login"))
                    {
                        Log.LogException("LoginUserTask1-> " + u.ErrorMessage);
                        MessageBox.Show(string.Format($"Unable to login, please contact your internal IT Department."), "Login Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return null;
                    }
                    else
                    {
                        // A "Password days left" message is treated as a notice only; any other
                        // password message combined with no session stops the login.
                        if (string.IsNullOrEmpty(u.SessionId) && !string.IsNullOrEmpty(u.PasswordMessage) &&
                            !u.PasswordMessage.StartsWith("Password days left"))
                        {
                            MessageBox.Show(u.PasswordMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                            return null;
                        }

                        // Any non-blank ErrorMessage stops the login, even when a session exists;
                        // the web-service login error is shown as a plain wrong-credentials
                        // message.
                        if (u.ErrorMessage.Trim().Length > 0)
                        {
                            Log.LogException("LoginUserTask2-> " + u.ErrorMessage);
                            if (u.ErrorMessage.Contains("Unable to login to web service"))
                            {
                                MessageBox.Show(string.Format($"Incorrect username or password!"), "Error",
                                    MessageBoxButton.OK, MessageBoxImage.Hand);
                            }
                            else
                            {
                                MessageBox.Show(u.ErrorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                            }

                            return null;
                        }
                    }
                }
                else
                {
                    // With no user, a certificate problem takes priority, then the Error state;
                    // timeouts, lost connectivity, a Reachable state and single sign-on failures
                    // all share the last message.
                    if (sslCertIssue)
                    {
                        MessageBox.Show(string.Format($"SSL certificate is invalid or unstrusted."), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    else if (_serverState == ServerState.Error)
                    {
                        MessageBox.Show(string.Format($"Incorrect server URL!"), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    else
                    {
                        MessageBox.Show("Can’t connect to Server URL\nCheck the address or internet connection", "Error",
                            MessageBoxButton.OK, MessageBoxImage.Hand);
                    }

                    return null;
                }

                // The user reaches this point only after passing every check above.
                return u;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
