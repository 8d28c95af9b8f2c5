/*
 * Shows a sign-in page in WebView2 and moves the resulting cookies into the shared
 * CookieContainerSSO. Create closes the last open login window and builds a new one owned by the
 * main window. The constructor takes the URL from the first line of its argument and hooks
 * NavigationCompleted. OnContentRendered starts WebView2, falling back to the default environment
 * on failure, exposes a "bridge" object to page script and navigates. After each navigation, a
 * token=done query closes the window; otherwise the server cookies are read, stored and the window
 * hidden when the request is SAML with more than two cookies, and a script then zooms the page to
 * fit.
 */
using Microsoft.Web.WebView2.Core;
using AlviZa.CookieUtils;
using SoldaTo.Client.Windows.Desktop.Properties;
using SoldaTo.Client.Windows.Desktop.Views;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Wpf;
using System.IO;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Label = System.Windows.Controls.Label;

namespace SoldaTo.Client.Windows.Desktop.Windows
{
    /// <summary>
    /// This page shows SoldaTo login (Microsoft Graph Edge)
    /// </summary>
    public partial class LoginGraphEdge
    {
        /// <summary>
        /// Set after either the custom or the fallback environment has started, so a second call
        /// does nothing.
        /// </summary>
        private bool _webView2Initialized;
        /// <summary>
        /// True only when the local folder existed and was used for the environment.
        /// </summary>
        private bool _webView2DataFolderSet;

        /// <summary>
        /// Value named for use as the dwFlags argument of InternetGetCookieEx.
        /// </summary>
        const int InternetCookieHttponly = 0x2000;

        /// <summary>
        /// Separator used to split the constructor argument into the URL and a title suffix.
        /// </summary>
        private static readonly char[] _newLine = new char[] { '\n' };

        private string CurrentUrl { get; set; }

        /// <summary>
        /// Declaration of the wininet cookie reader; SetLastError lets Marshal.GetLastWin32Error
        /// report why a call failed.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetGetCookieEx(string url, string cookieName, StringBuilder cookieData, ref int size, int dwFlags, IntPtr lpReserved);

        /// <summary>
        /// Creates instance of login window
        /// </summary>
        /// <param name="url">url for logging to SoldaTo</param>
        /// <returns></returns>
        public static LoginGraphEdge Create(string url)
        {
            // Only the last login window returned by the window list is closed before the new one
            // is made; setting Owner keeps the new window above the main window.
            LoginGraphEdge lastWin = Application.Current.Windows.OfType<LoginGraphEdge>().LastOrDefault();
            lastWin?.Close();

            var win = new LoginGraphEdge(url);
            win.Owner = Application.Current.MainWindow;
            return win;
        }

        /// <summary>
        /// Works in two stages. The custom environment is tried inside a try block that logs and
        /// swallows any exception. If that did not finish, the browser starts on the default
        /// environment, and that fallback is outside the try, so its failure reaches
        /// OnContentRendered.
        /// </summary>
        private async Task EnsureWebView2Async()
        {
            if (!_webView2Initialized)
            {
                string userDataFolder = null;
                try
                {
                    string programData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    var dataFolderAppName = Path.Combine(programData, "SoldaTo");
                    if (Directory.Exists(dataFolderAppName))
                    {
                        userDataFolder = dataFolderAppName;
                    }
                    var options = new CoreWebView2EnvironmentOptions(
                        additionalBrowserArguments: null, 
                        language: null, 
                        targetCompatibleBrowserVersion: null,
                        allowSingleSignOnUsingOSPrimaryAccount: true);

                    CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                        browserExecutableFolder: null, 
                        userDataFolder: userDataFolder,
                        options: options);
                    // A null environment skips the custom start and leaves _webView2Initialized
                    // false, so the fallback below runs.
                    if (environment != null)
                    {
                        await this.MainBrowser.EnsureCoreWebView2Async(environment);
                        _webView2Initialized = true;
                        _webView2DataFolderSet = userDataFolder != null;
                        if (AlviZa.LogServiceBLL.Log.IsDetailed())
                        {
                            AlviZa.LogServiceBLL.Log.LogInformation("LoginGraphEdge.EnsureWebView2Async, data path: " + userDataFolder);
                        }
                    }
                    else
                    {
                        // Can not set the data path, so use defaults
                        if (AlviZa.LogServiceBLL.Log.IsDetailed())
                        {
                            AlviZa.LogServiceBLL.Log.LogInformation("LoginGraphEdge.EnsureWebView2Async, data path not set");
                        }
                    }
                }
                catch(Exception ex)
                {
                    AlviZa.LogServiceBLL.Log.LogException(ex, "EnsureWebView2Async");
                }
                if (!_webView2Initialized)
                {
                    // Passing null tells WebView2 to create a default environment with its own
                    // data folder.
                    await this.MainBrowser.EnsureCoreWebView2Async(null);
                    _webView2Initialized = true;
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LoginGraphEdge"/> class.
        /// </summary>
        /// <param name="url">url for logging to SoldaTo</param>
        public LoginGraphEdge(string url)
        {
            this.InitializeComponent();

            var urlParts = url.Split(_newLine, StringSplitOptions.RemoveEmptyEntries);
            if (urlParts.Length > 0)
            {
                CurrentUrl = urlParts[0];
                // If url is passed last portion of url passed to windows title
                if (urlParts.Length > 1)
                {
                    this.Title = this.Title + ' ' + urlParts[1];
                }
            }
            
            this.Topmost = true;

            // Hooked in the constructor, before the browser starts, so the first sign-in
            // navigation is already handled; the async lambda awaits each check in turn.
            MainBrowser.NavigationCompleted += async (s, e) => { await MainBrowser_LoadCompletedAsync(s, e); };
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        protected override async void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            try
            {
                await EnsureWebView2Async();
                this.MainBrowser.UpdateWindowPos();
                // Replace window.external
                this.MainBrowser.CoreWebView2.AddHostObjectToScript("bridge", new ObjectForScriptingGraphEdgeHelper(this));

                if (!string.IsNullOrEmpty(CurrentUrl))
                {
                    this.MainBrowser.CoreWebView2.Navigate(CurrentUrl);
                }
            }
            catch (Exception ex)
            {
                // A missing runtime is reported inside the window by swapping the browser for the
                // error panel; other failures are only written to the console.
                if (ex.Message.Contains("Webview2 Runtime"))
                {
                    var message = "Microsoft Edge runtime not detected. Please install latest version from link below.";
                    this.lblError.Text = message;
                    this.ErrorPanel.Visibility = Visibility.Visible;
                    this.MainBrowser.Visibility = Visibility.Hidden;
                    this.lblInfo.Visibility = Visibility.Hidden;
                }
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Logs the user in by blocking anything else until the user log in sucessfully 
        /// </summary>
        public void Login()
        {       
            try
            {
                // ShowDialog blocks the caller while the window is open; an exception from it is
                // logged, shown in a message box, and the window is hidden.
                ShowDialog();
            }
            catch (Exception ex)
            {
                AlviZa.LogServiceBLL.Log.LogException(ex, "");
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                
                // Hide window
                this.Hide();
            }
        }

        /// <summary>
        /// Handles closing of the window
        /// </summary>
        /// <param name="e">event args</param>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
        }

        /// <summary>
        /// For passing signal from ObjectForScripting
        /// </summary>
        public void Close()
        {
            base.Close();
        }

        private void CloseWebView2()
        {
            // Dispatcher.Invoke runs the disposal and the close on the UI thread. The browser is
            // disposed only when its core has started.
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (this?.MainBrowser?.CoreWebView2 != null)
                {
                    this.MainBrowser.Dispose();
                }
                this.Close();
            }));
            
        }

        /// <summary>
        /// Runs after each finished navigation and checks three things in order: a token in the
        /// query, then the cookies, then the page zoom. Only a token of "done" ends it early.
        /// </summary>
        private async Task MainBrowser_LoadCompletedAsync(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            string actualUrl = MainBrowser.Source?.ToString();
            if (AlviZa.LogServiceBLL.Log.IsDetailed())
            {
                AlviZa.LogServiceBLL.Log.LogInformation($"Authentication redirect, success: {e.IsSuccess}, host: {new Uri(actualUrl).Host}");
            }

            // Check for token value
            try
            {
                // Uri.Query keeps its leading "?", which ParseQueryString accepts.
                if (!string.IsNullOrEmpty(MainBrowser?.Source?.Query ?? string.Empty))
                {
                    NameValueCollection queryParameters = System.Web.HttpUtility.ParseQueryString(MainBrowser.Source.Query);
                    foreach (string key in queryParameters.AllKeys)
                    {
                        // The first key equal to "token", ignoring case, decides the result.
                        // "?Token=DONE" closes the window, while any other value stops the key
                        // scan and falls through to the cookie check.
                        if (key.Equals("token", StringComparison.InvariantCultureIgnoreCase))
                        {
                            string token = queryParameters[key];
                            AlviZa.LogServiceBLL.Log.LogInformation("Authorization result. " + token);
                            if (!string.IsNullOrEmpty(token)
                                && token.Equals("done", StringComparison.InvariantCultureIgnoreCase))
                            {
                                this.CloseWebView2();
                                return;
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                AlviZa.LogServiceBLL.Log.LogException(exc, "MainBrowser_LoadCompletedAsync");
            }

            // Cookies are read from the browser for the server URL, the same URL the other window
            // uses to read the shared container.
            var allAuthCookies = await GetAuthCookiesAsync();

            // Sometimes token is not received properly, so instead we check if we have 2 or more cookies...
            if (allAuthCookies?.Count >= 2)
            {
                List<Cookie> oldCookies = null;
                if (CurrentUrl.Contains(@"SAMLRequest=") && allAuthCookies.Count > 2)
                {
                    // With detailed logging an empty old list is kept, so the comparison below can
                    // report every cookie as new.
                    if (CookieContainerSSO.AuthCookies == null)
                    {
                        CookieContainerSSO.AuthCookies = new CookieContainer();
                        if (AlviZa.LogServiceBLL.Log.IsDetailed())
                        {
                            oldCookies = new List<Cookie>();
                        }
                    }
                    else
                    {
                        if (AlviZa.LogServiceBLL.Log.IsDetailed())
                        {
                            oldCookies = AlviZa.CookieUtils.Utils.GetCookies(CookieContainerSSO.AuthCookies);
                        }
                        // Lowering both limits to 1 makes the container drop the cookies it held
                        // before the new ones are added. Capacity is restored before
                        // PerDomainCapacity because PerDomainCapacity may not exceed Capacity.
                        CookieContainerSSO.AuthCookies.Capacity = CookieContainerSSO.AuthCookies.PerDomainCapacity = 1;
                        CookieContainerSSO.AuthCookies.Capacity = 300;
                        CookieContainerSSO.AuthCookies.PerDomainCapacity = 20;
                    }
                    foreach (var authCookie in allAuthCookies)
                    {
                        // ToSystemNetCookie converts each browser cookie into a System.Net cookie
                        // that the container accepts.
                        CookieContainerSSO.AuthCookies.Add(authCookie.ToSystemNetCookie());
                    }
                    if (oldCookies != null)
                    {
                        var newCookies = AlviZa.CookieUtils.Utils.GetCookies(CookieContainerSSO.AuthCookies);
                        // The difference between the cookie lists before and after is written to
                        // the log.
                        string compare = AlviZa.CookieUtils.Utils.Compare(oldCookies, newCookies);
                        AlviZa.LogServiceBLL.Log.LogInformation("LoginGraphEdge.LoadCompleted, " + compare);
                    }
                    this.Hide();
                }
            }

            // Fix scale of zoom factor
            lblInfo.Visibility = Visibility.Hidden;
            this.MainBrowser.Visibility = Visibility.Visible;

            // Update layout mechanism
            this.UpdateLayout();
            
            // The script measures the page, including the first child of each element with class
            // "float", against the visible area and zooms to 95 percent of the smaller ratio. For
            // a 800x600 view and 1000x600 content, zoomWidth is 0.8 and the zoom is 76%, with
            // scrollbars hidden. Content that fits still gets 95%.
            string getSizeScript = @"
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

            // Runs in the document that has just loaded, after UpdateLayout has sized the window.
            var result = await MainBrowser.CoreWebView2.ExecuteScriptAsync(getSizeScript);
        }

        /// <summary>
        /// Returns the browser's cookies for the server URL, the same set the load handler counts
        /// and stores.
        /// </summary>
        public async Task<System.Collections.Generic.List<CoreWebView2Cookie>> GetAuthCookiesAsync()
        {
            var coreCookies = await this.MainBrowser.CoreWebView2?.CookieManager?.GetCookiesAsync(Settings.Default.ServerURL);
            return coreCookies;
        }
    }

    /// <summary>
    /// Special class that is visible for Javascript to substitute window.external
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class ObjectForScriptingGraphEdgeHelper
    {
        /// <summary>
        /// The login window this helper acts on when page script calls it.
        /// </summary>
        private LoginGraphEdge window;

        /// <summary>
        /// Initializes a new instance of the <see cref="ObjectForScriptingGraphEdgeHelper"/> class.
        /// </summary>
        /// <param name="wind">login window</param>
        public ObjectForScriptingGraphEdgeHelper(LoginGraphEdge wind)
        {
            window = wind;
        }

        /// <summary>
        /// Returnd Error info to Win32 by message pop
        /// </summary>
        /// <param name="message">error info</param>
        public void ReturnErrorInfo(string message)
        {
            // The window is hidden before the message box appears, so the error shows without the
            // sign-in page.
            window.Hide();
            
            MessageBox.Show(message, "SoldaTo", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
    }
}
