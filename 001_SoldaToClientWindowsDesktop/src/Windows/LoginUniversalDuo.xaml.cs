/*
 * Hosts a WebView2 browser in a topmost modal window to finish a sign-in at a given URL and
 * capture a session ID. Create closes the most recent open instance and builds a new one owned by
 * the main window. Authenticate then blocks in ShowDialog. After the content renders,
 * EnsureWebView2Async sets up the runtime, preferring a data folder under local app data, and the
 * start URL is loaded. After every navigation, the handler looks for a session query parameter,
 * stores it and hides the window, which ends the dialog, and then runs a script that zooms the
 * page to fit.
 */
using AlviZa.LogServiceBLL;
using AlviZa.MwdSystemBLL;
using SoldaTo.Client.Windows.Desktop.BLL;
using SoldaTo.Client.Windows.Desktop.Properties;
using SoldaTo.Client.Windows.Desktop.Views;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Web;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Interop;

namespace SoldaTo.Client.Windows.Desktop.Windows
{
    /// <summary>
    /// Interaction logic for LoginUniversalDuo.xaml
    /// </summary>
    public partial class LoginUniversalDuo : Window
    {
        /// <summary>
        /// Set once a CoreWebView2 exists, so EnsureWebView2Async does its setup only once per
        /// window.
        /// </summary>
        private bool _webView2Initialized = false;
        /// <summary>
        /// True only when the custom environment with the app data folder succeeded; it stays false
        /// on the default fallback.
        /// </summary>
        private bool _webView2DataFolderSet = false;

        const int InternetCookieHttponly = 0x00002000;

        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetGetCookieEx(
            string url,
            string cookieName,
            StringBuilder cookieData,
            ref int size,
            Int32 dwFlags,
            IntPtr lpReserved);

        /// <summary>
        /// Start URL, loaded only after WebView2 initialization in OnContentRendered; null or empty
        /// leaves the browser blank.
        /// </summary>
        private string CurrentUrl { get; set; }
        public string SessionID { get; set; }

        public static LoginUniversalDuo Create(string url)
        {
            // LastOrDefault picks the most recently opened instance, if there is one, and that
            // instance is closed before the new one is made.
            var window = Application.Current.Windows.OfType<LoginUniversalDuo>().LastOrDefault();
            window?.Close();

            window = new LoginUniversalDuo(url);
            // With the main window as owner, this window stays above it and minimizes with it.
            window.Owner = Application.Current.MainWindow;
            return window;
        }

        ~LoginUniversalDuo()
        {
            // The finalizer runs on the finalizer thread, not the UI thread that owns the WebView2
            // control, so disposal is handed to that thread's dispatcher.
            var browser = MainBrowser;
            browser?.Dispatcher.BeginInvoke(new Action(() => browser.Dispose()));
        }

        /// <summary>
        /// Initializes the WebView2 runtime, storing its data in the local app data folder when that folder exists; otherwise the default environment is used.
        /// </summary>
        private async Task EnsureWebView2Async()
        {
            if (_webView2Initialized)
            {
                return;
            }
            
            try
            {
                // Ensure the browser stores files in the user's app data folder
                string webView2Datafolder = null;
                // The folder is used only if it already exists, because it is never created here;
                // otherwise the data folder stays null.
                string settingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldaTo");
                if (System.IO.Directory.Exists(settingsFolder))
                {
                    webView2Datafolder = settingsFolder;
                }

                // The fourth argument enables single sign-on with the operating system's primary
                // account, so the sign-in page can use the Windows account.
                var webViewEnvOptions = new CoreWebView2EnvironmentOptions(null, null, null, true);
                // A null data folder makes WebView2 use its default user data location.
                var webView2Environment = await CoreWebView2Environment.CreateAsync(null, webView2Datafolder, webViewEnvOptions);
                if (webView2Environment != null)
                {
                    await MainBrowser.EnsureCoreWebView2Async(webView2Environment);
                    _webView2Initialized = true;
                    _webView2DataFolderSet = webView2Datafolder != null;
                    if (Log.IsDetailed())
                    {
                        AlviZa.LogServiceBLL.Log.LogInformation($"LoginUniversalDuo.EnsureWebView2Async, data path: {webView2Datafolder}");
                    }
                }
                else
                {
                    if (Log.IsDetailed())
                    {
                        AlviZa.LogServiceBLL.Log.LogInformation($"LoginUniversalDuo.EnsureWebView2Async, data path not set");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the custom environment are logged and swallowed so the fallback
                // below can still run.
                Log.LogException(ex, "EnsureWebView2Async");
            }

            // use the default one if the custom environment fails
            if ( !_webView2Initialized)
            {
                // Default environment; an exception here, such as a missing runtime, propagates to
                // OnContentRendered.
                await MainBrowser.EnsureCoreWebView2Async();
                _webView2Initialized = true;
            }
        }

        public LoginUniversalDuo(string url)
        {
            CurrentUrl = url;

            InitializeComponent();

            Topmost = true;

            // Runs on every completed navigation, so each page of the sign-in flow is checked for
            // a session.
            MainBrowser.NavigationCompleted += async (s, e) => await MainBrowser_LoadCompletedAsync(s, e);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The window is already on screen when WebView2 starts, and exceptions are caught here
        /// because nothing awaits this async void override.
        /// </summary>
        protected override async void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            try
            {
                await EnsureWebView2Async();
                // Syncs the native browser window to the control's current placement after
                // initialization.
                MainBrowser.UpdateWindowPos();
                if (!string.IsNullOrEmpty(CurrentUrl))
                {
                    MainBrowser.CoreWebView2.Navigate(CurrentUrl);
                }
            }
            catch (Exception ex)
            {
                // Only a message that mentions the runtime switches to the error panel; other
                // exceptions leave the loading label showing with no page loaded.
                if (ex.Message.Contains("Webview2 Runtime"))
                {
                    var hyperLink = "Microsoft Edge runtime not detected. Please install latest version from link below.";
                    lblError.Text = hyperLink;

                    ErrorPanel.Visibility = Visibility.Visible;
                    MainBrowser.Visibility = Visibility.Hidden;
                    lblInfo.Visibility = Visibility.Hidden;
                }

                Console.WriteLine(ex.Message);
            }
        }

        public void Authenticate()
        {
            try
            {
                // Blocks until the window is hidden or closed; SessionID is set only if a
                // navigation carried a non-empty session parameter.
                ShowDialog();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "");
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Hide();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
        }

        public new void Close()
        {
            base.Close();
        }
        private async Task MainBrowser_LoadCompletedAsync(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            string currentUrl = MainBrowser.Source?.ToString();

            if (Log.IsDetailed())
            {
                Log.LogInformation($"Authentication redirect, success: {e.IsSuccess}, status: {e.WebErrorStatus}");
            }

            try
            { 
                // Check for the session value
                if (!string.IsNullOrEmpty(MainBrowser?.Source?.Query ?? string.Empty))
                {
                    // For example, the query "?Session=abc&x=1" yields the keys Session and x;
                    // Session matches case-insensitively, so SessionID becomes "abc" and the
                    // window hides.
                    var queryItems = HttpUtility.ParseQueryString(MainBrowser.Source.Query);
                    foreach (var key in queryItems.AllKeys)
                    {
                        if (key.Equals("session", StringComparison.InvariantCultureIgnoreCase))
                        {
                            var sessionId = queryItems[key] ?? String.Empty;
                            
                            AlviZa.LogServiceBLL.Log.LogInformation($"Authorization result. {(String.IsNullOrEmpty(sessionId) ? "no session" : "session received")}");
                            // An empty value logs "no session" and stops the scan without hiding,
                            // so the user stays on the page.
                            if (String.IsNullOrEmpty(sessionId)) break;

                            SessionID = sessionId;

                            Hide();
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "MainBrowser_LoadCompletedAsync");
            }

            //Get cookies
            var host = GetUriCookieContainer(Properties.Settings.Default.ServerURL);
            if (host?.Count >= 2)
            {
                Hide();
            }

            // Swaps the loading label for the browser after every navigation, including ones that
            // just hid the window.
            lblInfo.Visibility = Visibility.Hidden;
            MainBrowser.Visibility = Visibility.Visible;

            // Forces a WPF layout pass before the script measures the page.
            UpdateLayout();
            // The script takes the largest document height, widens the measured size to include
            // the first child of each "float" element, and multiplies 95 by the smaller of the
            // width and height ratios. For example, a 500-pixel-high view with 1000 pixels of
            // content that fits in width gives 95 × 0.5 = 47.5%, applied as CSS zoom with body
            // scrollbars hidden. When everything fits, the value is 95, so a 95% zoom is still
            // applied.
            var scriptScaleToFit = @"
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

            string nothing = await MainBrowser.CoreWebView2.ExecuteScriptAsync(scriptScaleToFit);
        }

        public static CookieContainer GetUriCookieContainer(string url)
        {
            var uri = new Uri(url);
            var uriString = uri.ToString();

            int cbCookieData = -1;
            // The first call passes no buffer and asks WinINet for the required size; if that
            // fails or the size is negative, 131072 is used instead.
            if (!InternetGetCookieEx(uriString, null, null, ref cbCookieData, InternetCookieHttponly, IntPtr.Zero) || cbCookieData < 0 )
            {
                // Seed cbCookieData to a large amount; subsequently InternetGetCookieEx will adjust cbCookieData 
                cbCookieData = 131072; // Larger buffer size, up from original 8192
            }

            var cookieData = new StringBuilder(cbCookieData);
            // A failed fill, for example when the buffer is still too small, gives null.
            if (!InternetGetCookieEx(uriString, null, cookieData, ref cbCookieData, InternetCookieHttponly, IntPtr.Zero)) 
            {
                return null;
            }

            CookieContainer cookies = null;
            if (cookieData.Length > 0)
            {
                cookies = new CookieContainer();
                // Semicolons become commas so SetCookies parses "a=1; b=2" as two cookies.
                cookies.SetCookies(uri, cookieData.ToString().Replace(';', ','));
            }

            return null;
        }
    }
}
