/*
 * Runs single sign-on login in a topmost modal window that hosts a WPF WebBrowser. Login builds a
 * server login URL carrying client and device identifiers, navigates to it and blocks in
 * ShowDialog until something hides the window. Page script can end the dialog through
 * ObjectForScriptingHelper, which stores SessionID and Username. MainBrowser_LoadCompleted can
 * also end it: it hides on error or signed-out text, and once the WinINet store holds at least two
 * cookies for the server URL, it copies them into the shared CookieContainerSSO.AuthCookies.
 * PreAuth sets a flag around Login so those cookies alone close the window, and LogOff reuses the
 * window to visit a logout URL recorded during loads.
 */
using Microsoft.Win32;
using AlviZa.CookieUtils;
using AlviZa.LogServiceBLL;
using AlviZa.MwdSystemBLL;
using SoldaTo.Client.Windows.Desktop.BLL;
using SoldaTo.Client.Windows.Desktop.Models;
using SoldaTo.Client.Windows.Desktop.Properties;
using SoldaTo.Client.Windows.Desktop.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace SoldaTo.Client.Windows.Desktop.Windows
{
    public partial class LoginSSO : Window, ILoginSSOWindow
	{
		public string SessionID { get; set; }
		public string Username { get; set; }
		public string ServerName { get; set; }
		public string ClientVersion { get; set; }
		public string ServerVersion { get; set; }
		public bool ForceClose { get; set; }
		/// <summary>
		/// Set by MainBrowser_LoadCompleted from loaded page addresses and cleared by LogOff; while
		/// it is null, LogOff does nothing.
		/// </summary>
		public string SingleLogoutURL;

		/// <summary>
		/// WinINet option that ends the browser session, so session cookies kept by the embedded
		/// browser are dropped after logout.
		/// </summary>
		private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;

		/// <summary>
		/// True only while PreAuth's call to Login runs; it tells MainBrowser_LoadCompleted to hide
		/// the window as soon as auth cookies are captured.
		/// </summary>
		private bool _preAuth;

		[DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int lpdwBufferLength);

        /// <summary>
        /// Makes InternetGetCookieEx include HttpOnly cookies, which script-visible cookie reads
        /// would miss.
        /// </summary>
        const int InternetCookieHttponly = 0x00002000;

        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetGetCookieEx(
            string url,
            string cookieName,
            StringBuilder cookieData,
            ref int size,
            Int32 dwFlags,
            IntPtr lpReserved);

        public LoginSSO(string serverName, string serverVersion)
        {
			InitializeComponent();

			Topmost = true;

			ClientVersion = AppGlobals.Version;
			this.ServerName = serverName;
			this.ServerVersion = serverVersion;

            // Exposes the helper's public methods to page script as window.external; this is how
            // the server page hands back the session or an error.
            MainBrowser.ObjectForScripting = new ObjectForScriptingHelper(this);
			MainBrowser.LoadCompleted += MainBrowser_LoadCompleted;

			// Suppresses script error dialogs after every navigation; if the COM browser does not
			// exist yet, HideScriptErrors retries on Loaded.
			MainBrowser.Navigated += (a,b) =>{ HideScriptErrors(MainBrowser, true); };
		}

		private void HideScriptErrors(WebBrowser wb, bool hide)
		{
			// Reads the WebBrowser's private ActiveX field through reflection; if the field is not
			// found, the method does nothing.
			var fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
			if (fiComWebBrowser == null)
				return;
			object objComWebBrowser = fiComWebBrowser.GetValue(wb);
			if (objComWebBrowser == null)
			{
				wb.Loaded += (o, s) => HideScriptErrors(wb, hide); //In case we are to early
				return;
			}
			// Sets the COM browser's Silent property late bound, which stops it from showing
			// script error dialogs.
			objComWebBrowser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, objComWebBrowser, new object[] { hide });
		}

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

		public bool PreAuth()
		{
			// Shrinks the shared cookie container first, so stale auth cookies are dropped before
			// the new cookies are copied in.
			RemoveCookie();
			_preAuth = true;
			// Login blocks in ShowDialog, so _preAuth stays true for every page load of this
			// dialog and is reset only after the window is hidden.
			Login();
	        _preAuth = false;
			return true;
		}

		public void Login()
        {
			MwdSystem sysubll = new MwdSystem();
			string deviceID = sysubll.GetDeviceId();
			string deviceID2 = sysubll.GetDeviceId2();

			var clientName = Environment.MachineName;

			// Servers from 7.x on receive only ID2; older servers receive both IDs
			string link = null;
			// A null server version is treated as 7 or newer; for example, "6.3" has Major 6 and
			// takes the else branch, which sends both identifiers.
			if (ServerVersion == null || new Version(ServerVersion).Major >= 7)
			{
				link = $"{Properties.Settings.Default.ServerURL}/Account/LoginMappedSSO?clientVersion={ClientVersion}&clientIdentifier={deviceID2}&clientOS=Windows&clientName={clientName}";
			}
			else
			{
				link = $"{Properties.Settings.Default.ServerURL}/Account/LoginMappedSSO?clientVersion={ClientVersion}&clientIdentifier={deviceID}&clientIdentifier2={deviceID2}&clientOS=Windows&clientName={clientName}";
			}


			try
			{
				MainBrowser.Navigate(link);
				// ShowDialog returns once the load handler or a script callback hides the window;
				// SessionID and Username then hold whatever the callback stored.
				ShowDialog();
			}
			catch(Exception ex)
			{
				// Navigation or dialog failures are logged and shown, and the window is hidden, so
				// no session values are set.
				Log.LogException(ex, "");
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				Hide();
			}
		}

		public void LogOff(bool singleLogoutEnabled)
		{
			// If no logout URL was recorded or single logout is off, the browser session is left
			// as it is.
			if (SingleLogoutURL == null || !singleLogoutEnabled)
				return;

			MainBrowser.Navigate(SingleLogoutURL);
			ShowDialog();

			InternetSetOption(IntPtr.Zero, INTERNET_OPTION_END_BROWSER_SESSION, IntPtr.Zero, 0);

			// Returns the window to its waiting state, so a later Login shows the info label until
			// the first page loads.
			SingleLogoutURL = null;
			lblInfo.Visibility = Visibility.Visible;
			MainBrowser.Visibility = Visibility.Hidden;
			SessionID = "";
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			base.OnClosing(e);
		}

		public new void Close()
		{
			base.Close();
		}

        private void MainBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
			dynamic doc = MainBrowser.Document; // the page's HTML document, late bound (no mshtml interop assembly)
			// A null body text becomes empty, so the checks below simply fail.
			string webBody = doc.body.outerText ?? "";

			// Error and signed-out pages end the dialog at once; this is also how the LogOff
			// dialog closes when the logout page reports the sign-out.
			if (webBody.Contains("Server Error") || webBody.Contains("signed out") || webBody.Contains("completely logoff"))
			{
				Log.LogInformation("LoginSSO, Login result " + webBody);
				Hide();
				return;
			}

			// Microsoft ADFS does NOT provide this... but Check Point does
			if (e.Uri.AbsoluteUri.Contains("Login-SSO-ADFS.aspx") && e.Uri.AbsoluteUri.Contains("/adfs/") && SingleLogoutURL == null)
			{
				// Only the first matching page sets this, because the condition requires a null
				// value; the address combines that page's host with a fixed sign-out path.
				SingleLogoutURL = "https://" + e.Uri.Host + "/adfs/ls/?wa=wsignout1.0";
			}
			// Okta presents last URL request, if re-submitted, it performs login again - better to log out of WorkDrive
			else if (e.Uri.AbsoluteUri.Contains("/saml2?"))
			{
				// This branch overwrites any earlier value on each matching load, pointing logout
				// at the application server.
				SingleLogoutURL = Properties.Settings.Default.ServerURL + "/winlogout.aspx?mode=off";
			}

			//Get cookies
			var host = GetUriCookieContainer(Properties.Settings.Default.ServerURL);
			// The WinINet store is read because the WPF WebBrowser shares it. A null container or
			// fewer than two cookies for the server URL means nothing is copied and the window
			// stays open.
			if (host?.Count >= 2)
			{
				List<Cookie> priorCookies = null;
				// The before-and-after cookie snapshot is taken only at detailed logging level.
				if (Log.IsDetailed())
				{
					priorCookies = AlviZa.CookieUtils.Utils.GetCookies(CookieContainerSSO.AuthCookies);
				}

				foreach (var item in host.GetCookies(new Uri(Properties.Settings.Default.ServerURL)))
				{
					CookieContainerSSO.AuthCookies.Add(item as Cookie);
				}

				if (priorCookies != null)
                {
					var postCookies = AlviZa.CookieUtils.Utils.GetCookies(CookieContainerSSO.AuthCookies);
					var cookieDifferences = AlviZa.CookieUtils.Utils.Compare(priorCookies, postCookies);
					Log.LogInformation($"LoginSSO.LoadCompleted, {cookieDifferences}");
				}

                // Only the pre-authentication pass closes here; a normal Login waits for the page
                // script to call back.
                if (_preAuth)
				{
					Hide();
				}
			}

			// Reached on every load that is not an error or signed-out page; it swaps the loading
			// label for the browser.
			lblInfo.Visibility = Visibility.Hidden;
			MainBrowser.Visibility = Visibility.Visible;
		}

		public void RemoveCookie()
		{
			// Some SSO systems submit a NEW cookie that the current logic does not discard/replace
			// e.g. Okta, setup PerDomainCapacity from 20 to 2, reset back to 20
			// Or Active Directory (which has a known bug in the Windows component)
			CookieContainerSSO.AuthCookies.Capacity = CookieContainerSSO.AuthCookies.PerDomainCapacity = 1; // Force limitation
			CookieContainerSSO.AuthCookies.Capacity = 300; // Restore
			CookieContainerSSO.AuthCookies.PerDomainCapacity = 20;
		}

		public static CookieContainer GetUriCookieContainer(string url)
		{
			Uri uri = new Uri(url);
			CookieContainer cookies = null;
			// The first attempt uses a 131072-character buffer (8192 × 16).
			int datasize = 8192 * 16; // Larger buffer
			StringBuilder cookieData = new StringBuilder(datasize);

			// On failure, datasize holds the size WinINet needs, and a second call with a buffer
			// of that size is tried; a negative size gives null.
			if (!InternetGetCookieEx(uri.ToString(), null, cookieData, ref datasize, InternetCookieHttponly, IntPtr.Zero))
			{
				if (datasize < 0)
					return null;
				// Allocate stringbuilder large enough to hold the cookie
				cookieData = new StringBuilder(datasize);
				if (!InternetGetCookieEx(uri.ToString(), null, cookieData, ref datasize, InternetCookieHttponly, IntPtr.Zero))
					return null;
			}

			// An empty cookie string leaves the result null. Semicolons become commas because
			// SetCookies expects a comma-separated header; for example, "a=1; b=2" becomes "a=1,
			// b=2", which gives two cookies.
			if (cookieData.Length > 0)
			{
				cookies = new CookieContainer();
				cookies.SetCookies(uri, cookieData.ToString().Replace(';', ','));
			}

			return cookies;
		}
    }

	/// <summary>
	/// Must be COM-visible for page script to call it through window.external. Each login callback
	/// stores the values and hides the window, which ends the ShowDialog in Login.
	/// </summary>
	[ComVisibleAttribute(true)]
	[PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
	public class ObjectForScriptingHelper
	{
		private LoginSSO window;

		public ObjectForScriptingHelper(LoginSSO wind)
		{
			window = wind;
		}

		public void ReturnLoginInfo(string sessionID, string username)
		{
			window.SessionID = sessionID;
			window.Username = username;
			window.Hide();
		}

		public void SecureDuoRequiredLoginInfo(string sessionId, string username)
		{
			window.SessionID = sessionId;
			window.Username = username;
			window.Hide();
		}

        public void ReturnErrorInfo(string message)
		{
			window.Hide();
			// Matched case-insensitively; a device-approval error shows this machine's ID2 so an
			// administrator can enable it.
			if (message.ToLower().Contains("deviceapprovalrequired"))
			{
				MwdSystem sysubll = new MwdSystem();
				string deviceID2 = sysubll.GetDeviceId2();

				message = $"Approval Required\n\nThis computer must be approved by your SoldaTo administrator before it can be used with SoldaTo.\n\nPlease contact your administrator and provide this ID to have your computer enabled for access\n\nDevice ID: {deviceID2}";
				MessageBox.Show(string.Format(message), "SoldaTo", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			else
			{
				MessageBox.Show(message, "SoldaTo", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Lets page script read the client version taken from AppGlobals at construction.
		/// </summary>
		public string GetClientVersion() 
		{
			return window.ClientVersion;
		}

	}
}
