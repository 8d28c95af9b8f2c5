/*
 * Opens a server file for viewing, either in the default browser or in an in-app web window, with
 * an address built from the server session. The constructor reads the server's list of viewer
 * types once. Execute checks the extension against that list, asks GetWebUrl for the address and
 * opens it. The FileSystemInfoEx constructor marks the command as the DLP case, which goes to the
 * external browser. GetWebUrl either adds a one-time password to a given edit URL or builds a path
 * under dav2/ and, by server version, returns a viewer URL, returns an older Office.aspx URL or
 * starts a local application. Security supplies the hash of the session id for the viewer URL.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS.WindowsAPI;
using SoldaTo.Client.Windows.Desktop.Models;
using SoldaTo.Client.Windows.Desktop.Views;
using SoldaTo.Client.Windows.Desktop.Windows;
using AlviZa.IOServiceBLL.Services;
using AlviZa.LogServiceBLL;
using AlviZa.MwdServerBLL;
using AlviZa.MwdSystemBLL;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using File = System.IO.File;
using HttpUtility = System.Web.HttpUtility;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.AppMessages
{
    public class OpenFileInViewerCommand : IAppMessageCommand
    {
        /// <summary>
        /// This is one string, so ExtensionIsSupported does a substring test on it: any extension
        /// that appears anywhere in the list text counts as supported.
        /// </summary>
        private readonly string _supportedExtensions;
        private readonly MwdServer _mwdServer;
        private readonly string _fullPath;
        private readonly string _wopiEditUrl;
        private readonly string _extension;
        private readonly bool _isDlp;

        /// <summary>
        /// The chained constructor runs first and then _isDlp is set. Commands built with the
        /// four-argument constructor keep _isDlp false.
        /// </summary>
        public OpenFileInViewerCommand(MwdServer mwdServer, FileSystemInfoEx file) 
          : this(mwdServer, file.FullName, file.Extension, file.WopiEditUrl){

            _isDlp = true;
        }

        public OpenFileInViewerCommand(MwdServer mwdServer, string fullPath, string extension, string wopiEditUrl)
        {
            _mwdServer = mwdServer;
            _fullPath = fullPath;
            _extension = extension;
            _wopiEditUrl = wopiEditUrl;
            // The list is read once, when the command is built, so server changes made after that
            // are not seen by Execute.
            _supportedExtensions = _mwdServer.GetViewerSupportedFileTypes();
           
        }

        public void Execute()
        {
            bool isSupported = false;
            isSupported = ExtensionIsSupported(_extension);

            if (!isSupported)
            {
                System.Windows.MessageBox.Show(string.Format("This file type is not available to view Online"), "SoldaTo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);

                return;
            }
            // GetWebUrl runs before the try, so its exceptions (for example an unparsable
            // ServerVersion) go to the caller instead of to the message box. An empty result, as
            // when a local application was started, makes Execute open nothing.
            string webUrl = GetWebUrl();
            try
            {
                if (!string.IsNullOrWhiteSpace(webUrl))
                {
                    // Only the concealed path and query go to the trace, not the full address with
                    // its session values.
                    string message = AlviZa.HttpClientBLL.DebugHttpClientHandler.ConcealText(new Uri(webUrl).PathAndQuery);

                    System.Diagnostics.Trace.TraceInformation($"OpenFileInViewerCommand, FileName: {_fullPath}, Url: {message}, Dlp: {_isDlp}");
                    
                    if (_isDlp)
                    {
                        // Process.Start with a URL hands it to the system's default handler for
                        // that address.
                        System.Diagnostics.Process.Start(webUrl);
                    }
                    else
                    {
                        EditOfOnShPo webViewWindow = new EditOfOnShPo(webUrl);
                        webViewWindow.Show();
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error: " + ex.Message, "SoldaTo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// The address to open (the viewer page, the older Office page or the given edit URL with a
        /// one-time password), or empty when a local office application was started instead.
        /// Holds no window type, so that it runs without WPF.
        /// </summary>
        public string GetWebUrl()
        {
            string webUrl = _wopiEditUrl;
            if (string.IsNullOrEmpty(webUrl))
            {
                // The string form of this Uri is the prefix that "view.aspx" is appended to below.
                var webUrlProtocol = new Uri(Settings.MwdApiBaseUrl(_mwdServer.MwdServerName));
                
                string sessionIdHash=  Security.CreateHash(_mwdServer.SessionId);
                var root = System.IO.Path.GetPathRoot(_fullPath);
                // Example: "Z:\dav\Docs\a b.docx" has root "Z:\", leaving "dav\Docs\a b.docx",
                // which becomes "dav/Docs/a b.docx". A null root counts as length 0, so the whole
                // path is kept.
                var filePath = _fullPath.Substring(root?.Length ?? 0).TrimStart('\\').Replace("\\", "/");

                if (filePath.StartsWith("dav/", StringComparison.OrdinalIgnoreCase))
                {
                    // Continuing the example, "dav/Docs/a b.docx" becomes "Docs/a b.docx". A path
                    // already starting "dav2/" does not match "dav/", because its fourth character
                    // is '2'.
                    filePath = filePath.Remove(0, "dav/".Length);
                }
                if (!filePath.StartsWith("dav2/", StringComparison.OrdinalIgnoreCase))
                {
                    // Continuing the example, the path becomes "dav2/Docs/a b.docx". A path that
                    // already starts with "dav2/" is left as it is.
                    filePath = filePath.Insert(0, "dav2/");
                }

                // HttpUtility.UrlEncode turns "dav2/Docs/a b.docx" into "dav2%2fDocs%2fa+b.docx",
                // so the whole path fits in one query value.
                var encodedSourceUrl = HttpUtility.UrlEncode(filePath);

                if (new Version(_mwdServer.ServerVersion) >= new Version("6.0.1.39"))
                {
                   // Office files outside the DLP case are opened in a local application. webUrl
                   // is set to empty, so Execute shows no window for them.
                   if (PathService.IsOfficeFile(_fullPath) && !_isDlp)
                    {
                        string extension = System.IO.Path.GetExtension(_fullPath).ToLower();
                        string sAppPath = ElleVio.OS.WindowsAPI.Windows.AlternateAppPath(extension, AppGlobals.ApplicationExePath.ToLower());
                        bool bExec = false;
                        // The argument is the server-relative dav2/ path, not _fullPath. It is
                        // quoted when it holds a space so it stays one argument.
                        filePath = filePath.Contains(" ") ? "\"" + filePath + "\"" : filePath;
                        if (sAppPath != null && sAppPath.Length > 0)
                        {
                            // With UseShellExecute false, sAppPath must name an executable.
                            // Start's return value decides whether the "not available" message
                            // follows.
                            bExec = new System.Diagnostics.Process() { StartInfo = new System.Diagnostics.ProcessStartInfo(sAppPath, filePath) { UseShellExecute = false } }.Start();
                        }
                        webUrl = string.Empty;
                        if (!bExec)
                        {
                            // This message appears when no alternate application was found or the
                            // start reported false.
                            ShowOfficeOnlineNotAvailable();
                        }
                    }
                    else
                    {
                        // The viewer URL carries the raw session id together with its URL-encoded
                        // hash from Security.CreateHash.
                        webUrl = $"{webUrlProtocol}view.aspx?id={encodedSourceUrl}&sess={_mwdServer.SessionId}&shs={HttpUtility.UrlEncode(sessionIdHash)}";
                    }
                }
                else
                {
                    string oneTimePassword = _mwdServer.GenerateOneTimePassword(_mwdServer.SessionId);
                    webUrl = $"{_mwdServer.MwdServerName}/Office.aspx?id={_mwdServer.GetFileId()}&src={encodedSourceUrl}&m=0&openToken={oneTimePassword}&token={_mwdServer.SessionId}";
                }
            }
            else
            {
                string oneTimePassword = _mwdServer.GenerateOneTimePassword(_mwdServer.SessionId);
                // This appends with "&", so the given edit URL is expected to already hold a query
                // string.
                webUrl = webUrl + "&openToken=" + oneTimePassword;
            }
            return webUrl;
        }

        private static void ShowOfficeOnlineNotAvailable()
        {
            System.Windows.MessageBox.Show("Office Online is not available, please contact your system administrator for assistance.", "SoldaTo",System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);                            
        }

        private bool ExtensionIsSupported(string extension)
        {
            // The extension is lower-cased here, not in the constructor, before the substring test
            // on the list.
            return _supportedExtensions.Contains(extension.ToLower());
        }
    }

    /// <summary>
    /// Computes the keyed hash of a session id that GetWebUrl sends next to the id in the viewer
    /// URL.
    /// </summary>
    public class Security
    {
        /// <summary>
        /// Null or empty input is returned unchanged. Otherwise the ASCII bytes of the message are
        /// hashed with HMAC-SHA256 using a fixed ASCII key, and the 32-byte digest is returned as a
        /// 44-character Base64 string. Under ASCIIEncoding, non-ASCII characters become '?' before
        /// hashing.
        /// </summary>
        public static string CreateHash(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return message;
            }
            var hashKey = "YOUR_HASH_KEY";
            ASCIIEncoding enc = new ASCIIEncoding();
            byte[] keyEnc = enc.GetBytes(hashKey);
            byte[] messageEnc = enc.GetBytes(message);
            using (var hmacsha256 = new HMACSHA256(keyEnc))
            {
                byte[] hashmessage = hmacsha256.ComputeHash(messageEnc);
                return Convert.ToBase64String(hashmessage);
            }
        }
    }

}
