/*
 * Hosts a WebView2 browser that edits a server page while carrying over the application's single
 * sign-on cookies. When the window first renders, EnsureWebView2Async creates one browser
 * environment, starts the main browser and copies the cookies held in CookieContainerSSO for the
 * server URL into the browser. It then subscribes the request and popup handlers, and only after
 * that does OnContentRendered navigate. The initialization handler registers URL filters so
 * WebView_WebResourceRequested fires for server requests, and that handler copies most of the
 * cookies again on each request. Popups open as extra WebView2 controls stacked in Grid on the
 * shared environment, and closing the window disposes every WebView2 in Grid.
 */
using Microsoft.Web.WebView2.Core;
using SoldaTo.Client.Windows.Desktop.Views;
using SoldaTo.Client.Windows.Desktop.Properties;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Input;
using Clipboard = System.Windows.Clipboard;
using Microsoft.Web.WebView2.Wpf;
using System.Threading.Tasks;
using System.Net.Http;
using System.Xml.Serialization;
using System.Web;
using System.Linq;
using Application = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using Trace = System.Diagnostics.Trace;
using CoreWebView2Environment = Microsoft.Web.WebView2.Core.CoreWebView2Environment;


namespace SoldaTo.Client.Windows.Desktop.Windows
{
    /// <summary>
    /// Displays a WebView2 browser for editing a document on the server, passing on the authentication cookies.
    /// Popup windows are shown as new browsers stacked in the same grid.
    /// </summary>
    public partial class EditOfOnShPo
    {
        /// <summary>
        /// Set once EnsureWebView2Async has finished, so a repeated render neither creates a second
        /// environment nor subscribes the handlers twice.
        /// </summary>
        private bool _webView2Initialized;
        /// <summary>
        /// True only when the local folder existed and was passed as the user data folder; it is
        /// read only by the detailed log.
        /// </summary>
        private bool _webView2DataFolderSet;

        /// <summary>
        /// Besides being the first page loaded, its host becomes the domain of every cookie copied
        /// during initialization, so when cookies are present it must parse as an absolute URI.
        /// </summary>
        private readonly string _navigationURL;
        /// <summary>
        /// Kept after initialization so that popup browsers reuse the same environment, and with it
        /// the same user data folder and cookie store.
        /// </summary>
        private CoreWebView2Environment _environment;
        public EditOfOnShPo(string navigationURL)
        {
            _navigationURL = navigationURL;

            this.InitializeComponent();
        }

        /// <summary>
        /// Because this override is async void, an exception cannot reach any caller, so every
        /// failure is caught here; the finally block restores the cursor on both paths.
        /// </summary>
        protected override async void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            try
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                await EnsureWebView2Async();

                this.MainBrowser.UpdateWindowPos();

                if (!string.IsNullOrEmpty(_navigationURL))
                {
                    // Navigation comes last, after the cookies are injected and the handlers
                    // attached, so the first request already carries the authentication.
                    this.MainBrowser.CoreWebView2.Navigate(_navigationURL);
                }
            }
            catch (Exception ex)
            {
                AlviZa.LogServiceBLL.Log.LogException(ex, "");
                // A dialog appears only when the message contains "Webview2 Runtime"; any other
                // failure is only logged and leaves the browser empty.
                if (ex.Message.Contains("Webview2 Runtime"))
                {
                    var message = "Microsoft Edge runtime not detected. Please install latest version from link below.";
                    MessageBox.Show(message, "Exception", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private async Task EnsureWebView2Async()
        {
            if (!_webView2Initialized)
            {
                string userDataFolder = null;
        
                // The folder is used only if it already exists; otherwise userDataFolder stays
                // null and WebView2 picks its own default location.
                string programData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var dataFolderAppName = Path.Combine(programData, "SoldaTo");
                if (Directory.Exists(dataFolderAppName))
                {
                    userDataFolder = dataFolderAppName;
                }
            
                // allowSingleSignOnUsingOSPrimaryAccount lets the browser sign in with the Windows
                // account in addition to the copied cookies.
                var options = new CoreWebView2EnvironmentOptions(
                    additionalBrowserArguments: null, 
                    language: null, 
                    targetCompatibleBrowserVersion: null,
                    allowSingleSignOnUsingOSPrimaryAccount: true);

                _environment = await CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null, 
                    userDataFolder: userDataFolder,
                    options: options);

                // Subscribed before EnsureCoreWebView2Async so the handler receives the completion
                // event that this call raises.
                this.MainBrowser.CoreWebView2InitializationCompleted += WebView_InitializationCompleted;
                await this.MainBrowser.EnsureCoreWebView2Async(_environment);
                var authCookies = CookieContainerSSO.AuthCookies.GetCookies(new Uri(Settings.Default.ServerURL));

                // Add FedAuth cookies
                var cookieManager = this.MainBrowser.CoreWebView2?.CookieManager;
                if (cookieManager != null && authCookies != null)
                {
                    Uri uri = new Uri(_navigationURL);
                    foreach (Cookie cookie in authCookies)
                    {
                        if (cookie != null)
                        {
                            // Only name, value and path are kept; the domain becomes the
                            // navigation host, so with a server at a.example and a page at
                            // b.example/doc the cookie is written for b.example.
                            var newCookie = cookieManager.CreateCookie(cookie.Name, cookie.Value, uri.Host, cookie.Path);
                            newCookie.IsSecure = cookie.Secure;
                            newCookie.IsHttpOnly = cookie.HttpOnly;
                            // DateTime.MinValue means the source cookie has no expiry; leaving
                            // Expires unset keeps the copy a session cookie.
                            if (cookie.Expires != DateTime.MinValue)
                            {
                                newCookie.Expires = cookie.Expires;
                            }
                            cookieManager.AddOrUpdateCookie(newCookie);
                        }
                    }
                }

                _webView2Initialized = true;
                _webView2DataFolderSet = userDataFolder != null;
                if (AlviZa.LogServiceBLL.Log.IsDetailed())
                {
                    if (_environment == null)
                    {
                        AlviZa.LogServiceBLL.Log.LogInformation($"EditOfOnShPo.EnsureWebView2Async, data path not set");
                    }
                    else
                    {
                        AlviZa.LogServiceBLL.Log.LogInformation($"EditOfOnShPo.EnsureWebView2Async, data path set: {_webView2DataFolderSet}, path: {userDataFolder}");
                    }
                }
                
                // Attached only after the cookies are in place, so the per-request copying runs on
                // top of the initial set.
                this.MainBrowser.CoreWebView2.WebResourceRequested += WebView_WebResourceRequested;
                this.MainBrowser.CoreWebView2.NewWindowRequested += WebView_NewWindowRequested;
            }
        }

        /// <summary>
        /// WebResourceRequested fires only for URLs that match a filter, so this handler decides
        /// which requests are seen. Both filters end in "*" and so match any URL beginning with the
        /// server or navigation URL.
        /// </summary>
        private void WebView_InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (AlviZa.LogServiceBLL.Log.IsDetailed())
            {
                // The exception is null when e.IsSuccess = true
                string result = e.IsSuccess ? "Succeeded" : AlviZa.LogServiceBLL.Log.ExceptionToString(e.InitializationException);
                Trace.TraceInformation($"EditOfOnShPo.WebView_InitializationCompleted, result: {result}");
            }
            if (e.IsSuccess)
            {
                // Check web resources with server and domain from which page was loaded from
                string server = Settings.Default.ServerURL;
                MainBrowser.CoreWebView2.AddWebResourceRequestedFilter(server + "*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
                // The second filter is added only when the navigation URL differs from the server
                // URL, ignoring case, so the same prefix is not registered twice.
                if (!string.IsNullOrEmpty(_navigationURL) && !_navigationURL.Equals(server, StringComparison.OrdinalIgnoreCase))
                {
                    MainBrowser.CoreWebView2.AddWebResourceRequestedFilter(_navigationURL + "*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
                }
            }
        }

        /// <summary>
        /// Runs for each filtered request and reads the shared container again each time. This lets
        /// cookies changed there after startup reach the browser, set for the host of the requested
        /// URI.
        /// </summary>
        private void WebView_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            Uri uri = new Uri(e.Request.Uri);
            if (AlviZa.LogServiceBLL.Log.IsDetailed())
            {
                Trace.TraceInformation("EditOfOnShPo.WebView_WebResourceRequested, " + uri.GetLeftPart(System.UriPartial.Path));
            }

            // Must add auth cookies for web resources before they are requested
            var authCookies = CookieContainerSSO.AuthCookies.GetCookies(new Uri(Settings.Default.ServerURL));
            var cookieManager = this.MainBrowser.CoreWebView2?.CookieManager;
            if (cookieManager != null && authCookies != null)
            {
                foreach (Cookie cookie in authCookies)
                {
                    // These three names are not rewritten per request, so the browser keeps
                    // whatever it holds for them, whether copied at startup or set by the server
                    // since.
                    if (cookie != null
                        && (cookie.Name != @"ASP.NET_SessionId" && cookie.Name != @"FedAuth" && cookie.Name != @"FedAuth1"))
                    {
                        var newCookie = cookieManager.CreateCookie(cookie.Name, cookie.Value, uri.Host, cookie.Path);
                        newCookie.IsSecure = cookie.Secure;
                        newCookie.IsHttpOnly = cookie.HttpOnly;
                        if (cookie.Expires != DateTime.MinValue)
                        {
                            newCookie.Expires = cookie.Expires;
                        }
                        cookieManager.AddOrUpdateCookie(newCookie);
                    }
                }
            }
        }

        /// <summary>
        /// Setting Handled stops WebView2 from opening its own popup window; the page is shown in a
        /// new control on the shared environment instead.
        /// </summary>
        private async void WebView_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            Uri requestedUri = new Uri(e.Uri);
            if (AlviZa.LogServiceBLL.Log.IsDetailed())
            {
                Trace.TraceInformation("EditOfOnShPo.WebView_NewWindowRequested, " + requestedUri.GetLeftPart(System.UriPartial.Path));
            }
            // Open the popup in a new browser on top of the current one
            WebView2 newBrowser = new WebView2();
            // The last child of Grid is the browser currently on top; hiding it leaves only the
            // new browser visible, and this needs Grid to hold at least one child.
            this.Grid.Children[this.Grid.Children.Count - 1].Visibility = Visibility.Hidden;
            this.Grid.Children.Add(newBrowser);
            
            // Source is set only after the core has started on the shared environment, so the
            // popup loads with the same cookies.
            await newBrowser.EnsureCoreWebView2Async(_environment);
            newBrowser.Source = requestedUri;
            
        }

        /// <summary>
        /// Walks Grid from the top child down. The first WebView2 found shows a wait page and
        /// blocks the UI thread for two seconds, then each WebView2 is disposed and other child
        /// types are skipped. A null Grid gives a count of 0 and skips the loop.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (AlviZa.LogServiceBLL.Log.IsDetailed())
            {
                AlviZa.LogServiceBLL.Log.LogInformation($"EditOfOnShPo.Window_Closing, Tabs: {this.Grid?.Children?.Count}");
            }
            bool waitOnce = false;
            for (int i = this.Grid?.Children?.Count ?? 0; i > 0; --i)
            {
                if (this.Grid.Children[i - 1] is WebView2 browser)
                {
                    if (!waitOnce)
                    {
                        browser.NavigateToString("<html><body><h1>Please wait...</h1></body></html>");
                        System.Threading.Thread.Sleep(2000);
                        waitOnce = true;
                    }
                    browser.Dispose();
                }
            }
        }
    }
}
