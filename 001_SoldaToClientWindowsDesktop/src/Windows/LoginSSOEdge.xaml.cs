using Microsoft.Web.WebView2.Core;
using AlviZa.LogServiceBLL;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Input;
using Application = System.Windows.Application;

namespace SoldaTo.Client.Windows.Desktop.Windows
{
    public partial class LoginSSOEdge : Window, Views.ILoginSSOWindow
    {
        public string SessionID { get; set; }

        public string Username { get; set; }
        public string ServerName { get; set; }
        public string ClientVersion { get; set; }
        public string ServerVersion { get; set; }
        public bool ForceClose { get; set; }

        private string Url { get; set; }

        /// <summary>
        /// The URL of the current navigation operation. This may be modified by the "account selection retry" feature
        /// so it does not always contain the original URI requested in Url. The URL is changed to include the account
        /// selection prompt when the shift key is pressed and an OpenID request is detected.
        /// In this situation the URLs are saved in a stack until the cancelled navigation completes.
        /// </summary>
        private string CurrentUrl { get; set; }
        
        /// <summary>
        /// Retry URLs for navigations cancelled in order to add the account selection prompt.
        /// </summary>
        private Stack<string> _urisToRetryWithAccountPrompt;
        
        /// <summary>
        /// The URL of the "device sign out" page that apparently has to be loaded when some SSO IdPs are used
        /// </summary>
        public string SingleLogoutURL;

        private bool _preAuth;
        private bool _preAuthSucceeded;
        private bool _webView2Initialized;
        private bool _webView2DataFolderSet;
        private bool _shiftKeyPressed;
        private int _navigating; // Count of navigation operations currently active
        private bool _closeOnceNavigationComplete;
        private bool _cancellationWarningShown;

        private static char[] QuestionAmpersand = new char[] { '&', '?' };        

        public LoginSSOEdge(string serverName, string serverVersion)
        {
            InitializeComponent();

            // The Shift state is read once, when the window is built, and is kept for its whole
            // life. It drives both the ForceAuthn header and the account-selection retry, so
            // pressing Shift later has no effect on this instance.
            _shiftKeyPressed = (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            _urisToRetryWithAccountPrompt = new Stack<string>();

            this.Topmost = true;
            
            ClientVersion = SoldaTo.Client.Windows.Desktop.BLL.AppGlobals.Version;
            ServerName = serverName;
            ServerVersion = serverVersion;

            MainBrowser.NavigationStarting += (s, e) => MainBrowser_NavigationStarting(s, e);
            MainBrowser.NavigationCompleted += async (s, e) => await MainBrowser_NavigationCompletedAsync(s, e);
        }

        private async Task EnsureWebView2Async()
        {
            if (!_webView2Initialized)
            {
                try
                {
                    MainBrowser.CoreWebView2InitializationCompleted += OnInitializationCompleted;

                    // Try setting the user data folder as that has additional perf benefits. The default will be a subfolder
                    // in a directory based on the EXE name, e.g. MappedDrive.Client.Windows.Desktop.exe.WebView2
                    // meaning the installation folder will need "write" security unless a custom folder is specified here.
                    string userDataFolder = null;
                    // The folder is only used if it already exists and is never created here.
                    // Otherwise the default folder next to the executable is used.
                    string cachePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldaTo");
                    if (Directory.Exists(cachePath))
                    {
                        userDataFolder = cachePath;
                    }

                    CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions(
                        additionalBrowserArguments: null,
                        language: null,
                        targetCompatibleBrowserVersion: null,
                        allowSingleSignOnUsingOSPrimaryAccount: true,
                        customSchemeRegistrations: null);

                    var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
                    if (environment != null)
                    {
                        await MainBrowser.EnsureCoreWebView2Async(environment);
                        _webView2Initialized = true;
                        _webView2DataFolderSet = userDataFolder != null;

                        if (Log.IsDetailed())
                        {
                            Log.LogInformation(string.Format("LoginSSOEdge.EnsureWebView2Async, data path set: {0}, path: {1}", _webView2DataFolderSet, userDataFolder));
                        }
                    }
                    else
                    {
                        if (Log.IsDetailed())
                        {
                            Log.LogInformation("LoginSSOEdge.EnsureWebView2Async, data path not set");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "EnsureWebView2Async");
                }

                // If the custom environment fails or returns null, a default environment is tried.
                // Only a failure of both leaves _webView2Initialized false.
                if (!_webView2Initialized)
                {
                    try
                    {
                        await MainBrowser.EnsureCoreWebView2Async(null, null);
                        _webView2Initialized = true;
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex, "EnsureWebView2Async2");
                    }
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void OnInitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                // The trailing '*' makes the filter match every path and query under the server
                // URL. ForceAuthn is therefore added only to requests for that server, not to
                // requests for the identity provider.
                MainBrowser.CoreWebView2.AddWebResourceRequestedFilter(SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.ServerURL + '*', CoreWebView2WebResourceContext.All);
            
                // If a specific server was provided and it does not match the configured server URL, then the configured
                // URL may still redirect to an equivalent affine URL or a unique direct URL to the same server - which we must allow (rather than waiting
                // for the redirection to this URL to timeout). So also add a filter on the specific server provided
                if (!string.IsNullOrEmpty(ServerName) && !SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.ServerURL.Equals(ServerName, StringComparison.OrdinalIgnoreCase))
                {
                    MainBrowser.CoreWebView2.AddWebResourceRequestedFilter(ServerName + '*', CoreWebView2WebResourceContext.All);
                }
                MainBrowser.CoreWebView2.WebResourceRequested += OnWebResourceRequested;
            }
        }

        /// <summary>
        /// Add a "ForceAuthn=true" header to all requests if the shift key is pressed at the time the login window is opened
        /// </summary>
        private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            if (_shiftKeyPressed)
            {
                args.Request.Headers.SetHeader("ForceAuthn", "true");

                if (Log.IsDetailed())
                {
                    Log.LogInformation("LoginSSOEdge.OnWebResourceRequested, ForceAuthn=true");
                }
            }
        }

        protected override async void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            try
            {
                await EnsureWebView2Async();
                MainBrowser.UpdateWindowPos();

                // The host object must be added before Navigate, so the first page can already
                // reach the bridge.
                MainBrowser.CoreWebView2.AddHostObjectToScript("bridge", new ObjectForScriptingEdgeHelper(this));
                if (!string.IsNullOrEmpty(Url))
                {
                    MainBrowser.CoreWebView2.Navigate(Url);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "");

                const String WebView2RuntimeDownload = "Microsoft Edge runtime not detected. Please install latest version from link below.";
                // The runtime is detected as missing only by this text in the exception message.
                // Any other failure is logged and leaves the loading label shown.
                if (ex.Message.Contains("Webview2 Runtime"))
                {
                    lblError.Text = WebView2RuntimeDownload;
                    ErrorPanel.Visibility = Visibility.Visible;
                    MainBrowser.Visibility = Visibility.Hidden;
                    lblInfo.Visibility = Visibility.Hidden;
                }
            }
        }

        public bool PreAuth()
        {
            // Both the shared container and the browser cookies are cleared first, so a
            // pre-authentication can succeed only with cookies obtained in this run.
            RemoveCookie();
            _preAuthSucceeded = false;
            _preAuth = true;
            // Login blocks in ShowDialog until the window is hidden. Because of that, _preAuth is
            // still true during every navigation handled for this call.
            Login();
            _preAuth = false;
            return _preAuthSucceeded;
        }

        public void Login()
        {
            Title = _preAuth ? "Authenticate" : "Login";

            var mwdSystem = new AlviZa.MwdSystemBLL.MwdSystem();

            var deviceId = mwdSystem.GetDeviceId();
            var deviceId2 = mwdSystem.GetDeviceId2();
            var deviceName = Environment.MachineName;
            var useCustomLoginProvider = SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.UseCustomLoginProvider;
            var actionName = useCustomLoginProvider ? "Login?clientType=Mapper&" : "LoginMappedSSO?";

            // A null server version is treated as version 7 or later. Those servers receive only
            // the second device identifier, while older servers get both. A version string that
            // cannot be parsed throws here, before the dialog is shown.
            if (ServerVersion == null || new Version(ServerVersion).Major >= 7)
            {
                Url = SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.ServerURL + $"/Account/{actionName}clientVersion={ClientVersion}&clientIdentifier={deviceId2}&clientOS=Windows&clientName={deviceName}";
            }
            else
            {
                Url = SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.ServerURL + $"/Account/{actionName}clientVersion={ClientVersion}&clientIdentifier={deviceId}&clientIdentifier2={deviceId2}&clientOS=Windows&clientName={deviceName}";
            }
            
            try
            {
                this.ShowDialog();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "");

                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Hide();
            }
        }

        public void LogOff(bool singleLogoutEnabled)
        {
            // Warn about cancelling pending logins later, when closing
            _cancellationWarningShown = true;

            if (SingleLogoutURL != null && singleLogoutEnabled)
            {
                MainBrowser.CoreWebView2.Navigate(SingleLogoutURL);
                // ShowDialog blocks until the logout page is hidden or closed. Only then is the
                // URL cleared, so the logout runs once per recorded URL.
                ShowDialog();
                SingleLogoutURL = null;

                lblInfo.Visibility = Visibility.Visible;
                MainBrowser.Visibility = Visibility.Hidden;
                Close();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (ForceClose)
            {
                base.OnClosing(e);
                return;
            }

            // Closing from the title bar or from base.Close is cancelled unless ForceClose is
            // set. The window is hidden instead, so the same instance can be shown again by
            // Login or LogOff.
            e.Cancel = true;

            if (_webView2Initialized && !_cancellationWarningShown && string.IsNullOrEmpty(SessionID) && string.IsNullOrEmpty(Username))
            {
                // The prompt appears only before any session or username has been received, and at
                // most once per window, because _cancellationWarningShown stays set. Answering No
                // keeps the window open.
                var result = MessageBox.Show("Your login session is not complete, do you want to cancel login?", "SoldaTo", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                _cancellationWarningShown = true;
                if (result == MessageBoxResult.No) return;
            }

            SessionID = Username = null;

            // Destroy the control to stop async activity and release resources - event handlers need to be attached
            // again when the control is next used.
            MainBrowser.Dispose();
            _webView2Initialized = false;

            Hide();
        }

        public new void Close()
        {
            if (_navigating != 0)
            {
                _closeOnceNavigationComplete = true;
            }
            else
            if (_webView2Initialized && MainBrowser?.CoreWebView2 != null)
            {
                if (ForceClose)
                {
                    base.Close();
                }
                else
                {
                    Hide();
                }
                MainBrowser.Dispose();
                _webView2Initialized = false;
            }
        }

        static string ReadableUrl(string url)
        {
            Uri u = new Uri(url);
            // This turns "a?b=2&a=1" into the path followed by "a=1" and "b=2", sorted, one per
            // tab-indented line.
            string[] query = u.Query.Split(QuestionAmpersand, StringSplitOptions.RemoveEmptyEntries);
            Array.Sort(query);
            return u.GetLeftPart(UriPartial.Path) + "\n\t" + String.Join("\n\t", query);
        }

        /// <summary>
        /// Cancels OpenID requests that need the "account selection" prompt so they can be retried with it once the cancellation completes
        /// </summary>
        private void MainBrowser_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Update the navigation step count, excluding redirects
            if (!e.IsRedirected)
            {
                // Redirects reuse the same navigation and get one NavigationCompleted, so counting
                // them would leave _navigating above zero. Each non-redirect start is matched by
                // exactly one decrement in the finally block of the completion handler.
                Interlocked.Increment(ref _navigating);
            }
            CurrentUrl = e.Uri;

            // If the shift key is down then we will attempt to redirect with '&prompt=select_account' - depending on the identity provider this prompts the user for a specific
            // account to use with the identity.
            if (_shiftKeyPressed)
            {
                UriBuilder uriBuilder = new UriBuilder(e.Uri);
                string query = uriBuilder.Query;
                var parsedQueryString = HttpUtility.ParseQueryString(query);

                var scope = parsedQueryString.Get("scope");
                // The prompt == null test is what ends the retry loop. The retried URL already
                // carries prompt=select_account, so it passes through on its second
                // NavigationStarting instead of being cancelled again. Without the test every
                // OpenID request would be cancelled forever.
                if ((scope?.Contains("openid") ?? false) && parsedQueryString.Get("prompt") == null) // openid implies OIDC
                {
                    parsedQueryString.Add("prompt", "select_account");
                    uriBuilder.Query = parsedQueryString.ToString();

                    // Update the current URL (used for detailed logging and the "SingleLogoutURL" logic in the
                    // MainBrowser_NavigationCompleted method).
                    CurrentUrl = uriBuilder.ToString();
                    _urisToRetryWithAccountPrompt.Push(CurrentUrl);

                    // A cancelled navigation still raises NavigationCompleted with
                    // OperationCanceled. That handler pops the stacked URL and navigates to it, so
                    // the retry happens only after the cancellation has finished.
                    e.Cancel = true;
                    if (Log.IsDetailed())
                    {
                        Log.LogInformation("LoginSSOEdge.NavigationStarting, cancelling, will retry with account-selection prompt, uri: " + new Uri(CurrentUrl).GetLeftPart(UriPartial.Path));
                    }
                }
            }
        }

        /// <summary>
        /// Retries navigations cancelled to add the "account selection" prompt, reports login errors, saves the authentication
        /// cookies and the session once received, and zooms the page to fit the window
        /// </summary>
        private async Task MainBrowser_NavigationCompletedAsync(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try 
            {
                string errorMessage = null;
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    // The stack is LIFO, so the most recently cancelled URL is retried first. If
                    // the stack is empty, a cancellation that this class did not cause falls
                    // through and is reported as an error.
                    var uri = _urisToRetryWithAccountPrompt.Count > 0 ? _urisToRetryWithAccountPrompt.Peek() : null;
                    if (uri != null)
                    {
                        var uriPopped = _urisToRetryWithAccountPrompt.Pop(); // Discard uriPopped 

                        // Log the redirect reason
                        CurrentUrl = uri;
                        if (Log.IsDetailed())
                        {
                            Log.LogInformation("LoginSSOEdge.NavigationCompleted, retrying with account-selection prompt, uri: " + new Uri(CurrentUrl).GetLeftPart(UriPartial.Path));
                        }

                        // Retry the navigation
                        MainBrowser?.CoreWebView2?.Navigate(uri);
                        return;
                    }
                }

                // Notify if there is a problem loading the URL.
                if (Log.IsDetailed())
                {
                    Log.LogInformation(string.Format("SSO redirect, success: {0}, {1}", e.IsSuccess, new Uri(CurrentUrl).Host));
                }
                if (!e.IsSuccess)
                {
                    var httpStatusCode = (HttpStatusCode)e.HttpStatusCode;
                    // If the status is not Unknown, or the HTTP code is 200 or lower, the
                    // WebErrorStatus name is shown. For example, Unknown with HTTP 404 shows
                    // "NotFound", while ConnectionAborted shows "ConnectionAborted" whatever the
                    // HTTP code is.
                    errorMessage = e.WebErrorStatus != CoreWebView2WebErrorStatus.Unknown || (int) httpStatusCode <= 200 ? $"{e.WebErrorStatus}" : $"{httpStatusCode}";
                    // Clearing the flag means the next OnClosing skips the cancel-login prompt,
                    // and Close() will not dispose the control again.
                    _webView2Initialized = false;
                }

                // Check if the authentication request failed
                else
                {
                    string processText = await MainBrowser.CoreWebView2.ExecuteScriptAsync("document.body.outerText");
                    string response = processText;

                    // These texts in the page body mean the server ended or refused the session.
                    // The window is hidden without showing an error panel.
                    if (response.Contains("Server Error") || response.Contains("signed out") || response.Contains("completely logoff"))
                    {
                        Log.LogInformation("SSO Login result. " + response);
                        Hide();
                        return;
                    }

                    // Query: /Account/Login?error=login_error&message=DeviceApprovalRequired
                    // We don't want to show "Server Error. UEID...", instead show a meaningful message
                    if (CurrentUrl.ToLower().Contains("message=deviceapprovalrequired"))
                    {
                        errorMessage = ObjectForScriptingEdgeHelper.DeviceApprovalMessage + new AlviZa.MwdSystemBLL.MwdSystem().GetDeviceId2();
                    }
                    else if (CurrentUrl.ToLower().Contains("message=licensesexceeded"))
                    {
                        errorMessage = ObjectForScriptingEdgeHelper.LicensesExceededMessage;
                    }
                }

                // Display the appropriate error message
                if (errorMessage != null)
                {
                    ErrorPanel.Visibility = Visibility.Visible;
                    lblError.Text = errorMessage;
                    lblInfo.Visibility = Visibility.Collapsed;
                    MainBrowser.Visibility = Visibility.Collapsed;
                    lnkDownload.Visibility = Visibility.Collapsed;

                    UpdateLayout();

                    // Stopping after the error panel is shown keeps further page loads from
                    // replacing the message.
                    MainBrowser.Stop();
                    Log.LogWarning("SSO redirect, " + errorMessage);
                    return;
                }

                // Remember the single logout URL of the identity provider
                if (CurrentUrl.Contains("Login-SSO-ADFS.aspx") && CurrentUrl.Contains("/adfs/") && SingleLogoutURL == null) {
                    SingleLogoutURL = "https://" + MainBrowser.Source.Host + "/adfs/ls/?wa=wsignout1.0";
                }
                else
                if (CurrentUrl.Contains("/saml2?")) {
                    SingleLogoutURL = SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.ServerURL + "/winlogout.aspx?mode=off";
                }

                List<Microsoft.Web.WebView2.Core.CoreWebView2Cookie> authCookies = await GetAuthCookiesAsync();
                // There seem to be 3 values for the "prompt" parameter, whereas the docs only define 2
                // - https://learn.microsoft.com/en-us/azure/active-directory/develop/ or this specific reference https://learn.microsoft.com/en-us/azure/active-directory/develop/v2-oauth2-auth-code-flow#request-an-authorization-code
                // There is some detail on prompts here - https://docs.microsoft.com/en-gb/azure/active-directory-b2c/user-flow-overview#prompt
                // - select_account = interrupts single sign-on, provides account selection experience listing all user accounts. User chooses account/re-enters their credentials.
                // - login = forces the user to sign in, does not allow SSO
                // - consent = to trigger the OAuth consent dialog after the user signs in.
                // - none = validation only without user interaction. If the request fails, an error is returned instead of an authentication experience.
                bool sessionReceived = false;
                if (authCookies?.Count >= 1)
                {
                    // The username and session are taken only from LoginResponse.aspx, and only
                    // when its authority equals the configured server URL or the given server
                    // name, ignoring case.
                    if (SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.UseCustomLoginProvider && Uri.TryCreate(CurrentUrl, UriKind.Absolute, out var uri) && uri.LocalPath.Equals("/Account/LoginResponse.aspx", StringComparison.OrdinalIgnoreCase))
                    {
                        var authority = uri.GetLeftPart(UriPartial.Authority);
                        if (authority.Equals(SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.ServerURL, StringComparison.OrdinalIgnoreCase) || (!string.IsNullOrEmpty(ServerName) && authority.Equals(ServerName, StringComparison.OrdinalIgnoreCase)))
                        {
                            var parsedQueryString = HttpUtility.ParseQueryString(uri.Query);
                            var username = parsedQueryString.GetValues("username");
                            var session = parsedQueryString.GetValues("session");
                            // Each parameter must appear exactly once. A missing or repeated
                            // username or session is ignored, and the login stays incomplete.
                            if (username != null && username.Length == 1 && session != null && session.Length == 1)
                            {
                                Username = username[0];
                                SessionID = session[0];
                                sessionReceived = true;
                            }
                        }
                    }

                    if (CurrentUrl.Contains("SAMLRequest=") || !string.IsNullOrEmpty(SessionID))
                    {
                        // A single cookie is not treated as a completed sign-in. At least two are
                        // needed before the stored container is replaced.
                        if (authCookies.Count > 1)
                        {
                            List<System.Net.Cookie> oldCookies = null;

                            if (Views.CookieContainerSSO.AuthCookies == null)
                            {
                                Views.CookieContainerSSO.AuthCookies = new CookieContainer();

                                // Initialize the empty collection if debugging the cookies
                                if (Log.IsDetailed()) { oldCookies = new List<System.Net.Cookie>(); }
                            }
                            else
                            {
                                // Get the current cookies for use in debugging below
                                if (Log.IsDetailed()) { oldCookies = AlviZa.CookieUtils.Utils.GetCookies(Views.CookieContainerSSO.AuthCookies); }

                                // We have to limit the container's capacity to zero, then back up again to actually clear all cookies.
                                Views.CookieContainerSSO.AuthCookies.Capacity = Views.CookieContainerSSO.AuthCookies.PerDomainCapacity = 1;
                                Views.CookieContainerSSO.AuthCookies.Capacity = 300;
                                Views.CookieContainerSSO.AuthCookies.PerDomainCapacity = 20;
                            }
                           
                            // Save the cookies for the login operation
                            foreach (Microsoft.Web.WebView2.Core.CoreWebView2Cookie cookie in authCookies)
                            {
                                Views.CookieContainerSSO.AuthCookies.Add(cookie.ToSystemNetCookie());
                            }

                            if (oldCookies != null)
                            {
                                // Examine the changes to the stored cookies for debugging purposes
                                var newCookies = AlviZa.CookieUtils.Utils.GetCookies(Views.CookieContainerSSO.AuthCookies);
                                var x = AlviZa.CookieUtils.Utils.Compare(oldCookies, newCookies);
                                AlviZa.LogServiceBLL.Log.LogInformation($"LoginSSOEdge.NavigationCompleted, {x}");
                            }

                            // Hide the window if invoked only to perform a pre-authentication
                            if (_preAuth) { _preAuthSucceeded = true; Hide(); }
                        }                                                                                              
                    }

                    // Login is complete if the session is known
                    if (sessionReceived)
                    {
                        // The Close inside this handler runs while _navigating is still at least
                        // 1, because the decrement is in the finally block. So this call only sets
                        // the deferred flag, and the finally block performs the close.
                        Close();
                        return;
                    }

                    // Replicate pressing tab. 
                    // Fix for Azure SSO: adfs login page elements are off screen and need to manually scroll right.
                    System.Windows.Forms.SendKeys.SendWait("{TAB}");
                }

                // Display the browser and adjust zoom level
                lblInfo.Visibility = Visibility.Hidden;
                // The browser is shown only after a page completes without an error. Until then,
                // the loading label stays on top.
                MainBrowser.Visibility = Visibility.Visible;
                UpdateLayout();

                // https://stackoverflow.com/questions/51442455/webview-zoom-to-fit-available-window-area
                // Based on https://stackoverflow.com/a/51442812
                // Dynamically zoom out to fit window
                string script = @"
                (() => {
                    var windowWidth = document.documentElement.clientWidth;
                    var windowHeight = document.documentElement.clientHeight;

                    var scrollWidth = document.documentElement.scrollWidth;
                    var scrollHeight = Math.max(
                        document.body.scrollHeight, document.documentElement.scrollHeight,
                        document.body.offsetHeight, document.documentElement.offsetHeight,
                        document.body.clientHeight, document.documentElement.clientHeight
                    );

                    // floating elements don't affect the values above but can still produce scrollbars
                    let floatingElements = document.getElementsByClassName('float');
                    for(var i = 0; i < floatingElements.length; ++i) {
                        let child = floatingElements[i].firstElementChild ?? null;
                        if (child != null) {
                            if (child.clientWidth > scrollWidth)   { scrollWidth = child.clientWidth; }
                            if (child.clientHeight > scrollHeight) { scrollHeight = child.clientHeight; }
                        }
                    };
                    
                    var zoomWidth = Number(1.0), zoomHeight = Number(1.0), zoomLevel = Number(1.0); 
                    if (windowWidth  < scrollWidth)  { zoomWidth  = windowWidth  / scrollWidth; };
                    if (windowHeight < scrollHeight) { zoomHeight = windowHeight / scrollHeight; }

                    zoomLevel = 95.0 * (zoomWidth < zoomHeight ? zoomWidth : zoomHeight); // Reduce by 5% - Microsoft displays a privacy link right at the bottom edge of the page

                    if (zoomLevel > 0.0 && zoomLevel < 100.0) {
                        document.documentElement.style.zoom = zoomLevel + '%';

                        // Scrollbars may still be visible - hide them
                        document.querySelector('body').style.overflowX='hidden';
                        document.querySelector('body').style.overflowY='hidden';
                    }
                    // Uncomment to see these values in Edge's DevTool's Console output
                    // console.log('your momma: zoomWidth ' + (zoomWidth) + ' zoomHeight ' + (zoomHeight) + ' zoomLevel ' + (zoomLevel));
                })();";

                // The script zooms out only. For example, with a 600 px client width and an 800 px
                // scroll width, the width factor is 0.75. If the height fits, the factor is 1, and
                // the zoom becomes 95 × 0.75 = 71.25%. A page that fits already gets 95%, which is
                // below 100, so it is also slightly reduced.
                var result = await MainBrowser.CoreWebView2.ExecuteScriptAsync(script);
                errorMessage = null;
            }
            finally
            {
                // Close() called while a navigation is active only sets
                // _closeOnceNavigationComplete. The close really happens here, when the last
                // active navigation completes and the count returns to zero.
                if (Interlocked.Decrement(ref _navigating) == 0 && _closeOnceNavigationComplete)
                {
                    Close();
                }
            }
        }

        public async Task<List<Microsoft.Web.WebView2.Core.CoreWebView2Cookie>> GetAuthCookiesAsync()
        {
            var serverCookies = await MainBrowser.CoreWebView2?.CookieManager?.GetCookiesAsync(SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.ServerURL);

            // If a specific server was provided (and for simplicity it's not a different case of the same URL) then don't re-use cookies from the registry database, even if the current login attempt seems to fail
            // - we need to get the correct set of cookies from the specific server
            if (string.IsNullOrEmpty(ServerName) || SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.ServerURL.Equals(ServerName, StringComparison.OrdinalIgnoreCase))
            {
                // Returning here means the result is never compared with cookies from any other
                // server URL.
                return serverCookies;
            }

            // If a specific server was provided and is different from the configured URL, compare the cookies from that URL and use the number of cookies
            // as an indication of any errors - especially after SSO server changes and the client has never successfully authenticated to the configured URL
            var specificServerCookies = await MainBrowser.CoreWebView2?.CookieManager?.GetCookiesAsync(ServerName);
            // The list with more cookies wins. For example, 1 cookie for the configured URL and 4
            // for the given server returns the 4, because a server that never completed a sign-in
            // has fewer cookies.
            return serverCookies.Count > specificServerCookies.Count ? serverCookies : specificServerCookies;
        }

        public void RemoveCookie()
        {
            if (Views.CookieContainerSSO.AuthCookies == null)
            {
                Views.CookieContainerSSO.AuthCookies = new CookieContainer();
            }
            else
            {
                // We have to limit the container's capacity to zero, then back up again to actually clear all cookies.
                Views.CookieContainerSSO.AuthCookies.Capacity = Views.CookieContainerSSO.AuthCookies.PerDomainCapacity = 1;
                Views.CookieContainerSSO.AuthCookies.Capacity = 300;
                Views.CookieContainerSSO.AuthCookies.PerDomainCapacity = 20;
            }

            MainBrowser.CoreWebView2?.CookieManager?.DeleteAllCookies();
        }

        private void onLinkClick(object sender, MouseButtonEventArgs e)
        {
            Process.Start(new ProcessStartInfo() { FileName = "https://developer.microsoft.com/en-us/microsoft-edge/webview2/", UseShellExecute = true });
        }
    }
}
