/*
 * Wraps a single file server for the desktop client. It does this by forwarding calls to the
 * static Server, User, Folder and File helpers, passing the server name and either the session id
 * or the Windows login. The constructor runs first: it settles the server version and derives
 * feature flags from it. Those flags then choose which API variant later file calls use. Login
 * stores the credentials and session id, which ServerCall and Relogin reuse to recover from failed
 * calls. Each file operation has an async form, which branches on UseMyCurrentLogin, and a
 * blocking wrapper that waits on its Result.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using SoldaTo.Client.Windows.Desktop.ElleVio.Utilities;
using AlviZa.LogServiceBLL;
using AlviZa.MwdServerBLL;
using AlviZa.MwdSystemBLL;
using AlviZa.VirtualDriveBLL;
using SoldaTo.Client.Windows.Desktop.Models;
using SoldaTo.Client.Windows.Desktop.Models.ShareLinkMapperVM;
using SoldaTo.Client.Windows.Desktop.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using File = AlviZa.MwdServerBLL.File;

namespace SoldaTo.Client.Windows.Desktop.BLL
{
    /// <summary>
    /// All instance state is per server connection. The one exception is the OneDrive/SharePoint
    /// flag, which the constructor also copies into the static
    /// File.SupportsOneDriveSharePointShares, so the last constructed instance decides it for every
    /// File call.
    /// </summary>
    public class MwdServer
    {
        /// <summary>
        /// Starts as the name passed to the constructor, but is replaced if the version lookup
        /// returns a non-empty message other than "Server can not be reached". Every later server
        /// call uses this value.
        /// </summary>
        public string MwdServerName;
        /// <summary>
        /// Set by Login, Relogin, ServerCall's retry and GetUser, and cleared to an empty string by
        /// LogOff. Windows-login branches of several file calls still pass it along with
        /// CurrentLogin.
        /// </summary>
        public string SessionId;
        public bool UseMyCurrentLogin;
        /// <summary>
        /// Username and Password are kept only so that Relogin and ServerCall can repeat the last
        /// Login without asking the caller again.
        /// </summary>
        private string Username;
        private string Password;
        private string MwdServerVersion;
        private bool _supportsNewLockAPI;
        /// <summary>
        /// Feature flags are computed once in the constructor from MwdServerVersion and never
        /// recomputed, so they describe the version seen at construction time.
        /// </summary>
        private bool _supportsWriteFile3API; // v5.4.1.3
        private bool _supportsGetChildrenHiddenFiles; // v5.4.2.5
        private bool _supportsOneDriveSharePointShares; // v6.4.0.69
        /// <summary>
        /// Unlike the other capability values, this one comes from the DownloadCompression user
        /// setting, not from the server version. It is forwarded to Folder.GetChildren.
        /// </summary>
        public bool SupportsCompression;
        /// <summary>
        /// Success is false when the version lookup failed. In that case the feature flags keep
        /// their default false values and the device identifiers stay null.
        /// </summary>
        private OperationResult<bool> _initialized;

        public static string GetExternalIp()
        {
            return Server.GetExternalIp();
        }
        public string UserName
        {
            get
            {
                return Username;
            }
        }
        public string ServerVersion
        {
            get
            {
                return MwdServerVersion;
            }
        }
        public bool SupportsGetChildrenHiddenFiles
        {
            get
            {
                return _supportsGetChildrenHiddenFiles;
            }
        }
        public bool SupportsOneDriveSharePointShares
        {
            get
            {
                return _supportsOneDriveSharePointShares;
            }
        }
        public string CurrentLogin
        {
            get
            {
                return System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            }
        }
        public OperationResult<bool> Initialized
        {
            get
            {
                return _initialized;
            }
        }

        /// <summary>
        /// Read-only, so they can be assigned only in the constructor. _deviceIdentifier2 is left
        /// null unless the server version qualifies, and Login2 receives that null as is.
        /// </summary>
        readonly string _deviceIdentifier;
        readonly string _deviceIdentifier2;
        private VirtualDriveEvents _virtualDriveEvents;

        /// <summary>
        /// If mwdServerVersion is supplied, no network call is made to learn the version. Otherwise
        /// Server.GetServerVersion is asked, and any exception is turned into a failed result with
        /// its message instead of escaping the constructor.
        /// </summary>
        public MwdServer(string mwdServerName, bool useMyCurrentLogin, string mwdServerVersion)
        {
            var operationResultServerName = new OperationResult<string>(string.Empty, string.Empty, true);
            try
            {
                // The server name is written into the application settings before any lookup, so
                // it is set even when initialization later fails.
                Properties.Settings.Default.ServerURL = mwdServerName;
                MwdServerName = mwdServerName;
                UseMyCurrentLogin = useMyCurrentLogin;

                #region server exists
                if (string.IsNullOrEmpty(mwdServerVersion))
                {
                    operationResultServerName = Server.GetServerVersion(MwdServerName);
                } 
                else
                {
                    operationResultServerName.Success = true;
                    operationResultServerName.Result = mwdServerVersion;
                }
                #endregion
            }
            catch (Exception e)
            {
                operationResultServerName.Message = e.Message;
                operationResultServerName.Success = false;
            }
            if (operationResultServerName.Success)
            {
                // A successful result can still carry a message. Any non-empty message except
                // "Server can not be reached" is taken as the server name to use from now on.
                if (!string.IsNullOrEmpty(operationResultServerName.Message)
                    && operationResultServerName.Message != "Server can not be reached")
                {
                    MwdServerName = operationResultServerName.Message;
                }
                _deviceIdentifier = new MwdSystem().GetDeviceId();
                // An empty version becomes "0", and "0" becomes "0.0" for parsing, because
                // System.Version needs at least two parts. A server that reports no version is
                // therefore treated as 0.0 and gets every flag false.
                MwdServerVersion = string.IsNullOrEmpty(operationResultServerName.Result) ? "0" : operationResultServerName.Result;
                Version mwdServerVersionNew = new Version(MwdServerVersion == "0" ? "0.0" : MwdServerVersion);
                // device identifier
                if (mwdServerVersionNew >= new Version("6.3.0.31")
                    || (mwdServerVersionNew.Minor == 2 && mwdServerVersionNew >= new Version("6.2.1.11")))
                {
                    _deviceIdentifier2 = new MwdSystem().GetDeviceId2();
                }

                _supportsNewLockAPI = (mwdServerVersionNew >= new Version("5.3.0.36")
                                    || (mwdServerVersionNew.Minor == 2 && mwdServerVersionNew >= new Version("5.2.18.0")));
                _supportsWriteFile3API = mwdServerVersionNew >= new Version("5.4.1.3");
                _supportsGetChildrenHiddenFiles = mwdServerVersionNew >= new Version("5.4.2.5");
                SupportsCompression = Properties.Settings.Default.DownloadCompression;
                _supportsOneDriveSharePointShares = mwdServerVersionNew >= new Version("6.4.0.69");
                File.SupportsOneDriveSharePointShares = SupportsOneDriveSharePointShares;

                // Masks the id for the log by keeping only the first and last characters. For
                // example, "ABCDEF" becomes "A****F", a two-character id becomes "**", and an
                // empty or null id logs as an empty string.
                var deviceIdentifierMasked = string.IsNullOrEmpty(_deviceIdentifier) ? string.Empty
                    : _deviceIdentifier.Length <= 2
                    ? new string('*', _deviceIdentifier.Length)
                    : _deviceIdentifier.Substring(0, 1) + new string('*', _deviceIdentifier.Length - 2) + _deviceIdentifier.Substring(_deviceIdentifier.Length - 1, 1);

                var deviceIdentifier2Masked = string.IsNullOrEmpty(_deviceIdentifier2) ? string.Empty
                    : _deviceIdentifier2.Length <= 2
                    ? new string('*', _deviceIdentifier2.Length)
                    : _deviceIdentifier2.Substring(0, 1) + new string('*', _deviceIdentifier2.Length - 2) + _deviceIdentifier2.Substring(_deviceIdentifier2.Length - 1, 1);

                Log.LogInformation("MwdServer, MwdServerVersion: {0}, MwdServerSupportsNewLockAPI: {1}, device: {2}, {3}", MwdServerVersion, _supportsNewLockAPI, deviceIdentifierMasked, deviceIdentifier2Masked);

                _initialized = new OperationResult<bool>(true, string.Empty, true);
            }
            else
            {
                // The failure message is kept in Initialized, so callers can show why setup
                // failed. Nothing is thrown from here.
                _initialized =  new OperationResult<bool>(false, operationResultServerName.Message, false);
                Log.LogException(string.Format("Server is not initialized, Error: {0}", operationResultServerName.Message));
            }
        }
        public VirtualDriveEvents VirtualDriveEvents
        {  get
            {
                return _virtualDriveEvents;
            }
            set
            {
                _virtualDriveEvents = value;
            }
        }

        public double SpeedTest()
        {
            var result = Server.GetSpeedTestFile(MwdServerName, 100);
            return result;
        }
        /// <summary>
        /// Sends a GET with the shared SSO authentication cookies attached, reads the whole body
        /// and removes every double quote from it. A JSON string body such as "abc" in quotes comes
        /// back as abc.
        /// </summary>
        public string GetResponseFromApi(string url)
        {
            WebRequest request = WebRequest.Create(url);
            ((HttpWebRequest)request).CookieContainer = CookieContainerSSO.AuthCookies;
            using (WebResponse response = request.GetResponse())
            {
                using (Stream dataStream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(dataStream))
                    {
                        string responseFromServer = reader.ReadToEnd();
                        responseFromServer = responseFromServer.Replace("\"", string.Empty);
                        return responseFromServer;
                    }
                }
            }
        }
        /// <summary>
        /// Runs method and, on failure, decides whether a fresh login is worth one retry. A
        /// session-expiry message, checked on the exception or its inner exception, is rethrown as
        /// a new plain exception, and path-too-long or access-denied inner messages are rethrown
        /// unchanged. Every other failure triggers a blocking Login with the stored credentials,
        /// updates SessionId and calls method exactly once more. A second failure propagates to the
        /// caller.
        /// </summary>
        public T ServerCall<T>(Func<T> method)
        {
            try
            {
                return method();
            }
            catch (Exception ex)
            {
                if (ex?.Message == "Session is expired!" || ex?.InnerException?.Message == "Session is expired!")
                {
                    throw new Exception("Session is expired!");
                }
                else if (ex.InnerException != null)
                {
                    if (ex.InnerException.Message.Contains("The specified path, file name, or both are too long."))
                    {
                        throw ex;
                    }
                    else if (ex.InnerException.Message.Contains("Access to the path"))
                    {
                        throw ex;
                    }
                    else
                    {
                        var user = Login(Username, Password, AppGlobals.Version, UseMyCurrentLogin).Result;
                        SessionId = user.SessionId;
                        return method();
                    }
                }
                else
                {
                    var user = Login(Username, Password, AppGlobals.Version, UseMyCurrentLogin).Result;
                    SessionId = user.SessionId;
                    return method();
                }
            }
        }
        /// <summary>
        /// Any exception from the server call is swallowed, and an empty string is returned in its
        /// place. GetFileId below follows the same rule.
        /// </summary>
        public string GenerateOneTimePassword(string SessionIdOffice)
        {
            try
            {
                return Server.GenerateOneTimePassword(MwdServerName, SessionIdOffice);
            }
            catch
            {
                return string.Empty;
            }
        }
        public string GetViewerSupportedFileTypes()
        {
            return Server.GetViewerSupportedFileTypes(MwdServerName);
        }
        /// <summary>
        /// Answered locally from MwdConstants, without contacting the server.
        /// </summary>
        public string[] GetOpenInDesktopAppSupportedFileTypes()
        {
            return MwdConstants.OfficeFileExtensions.ToArray();
        }
        public bool CheckIfSessionActive(string sessionId)
        {
            return Server.CheckIfSessionActive(MwdServerName, sessionId);
        }
        public string GetFileId()
        {
            try
            {
                return Server.GetFileId(MwdServerName);
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Classifies reachability in priority order: a valid server wins, then a timeout
        /// (NotReachable), then a DNS failure (noInternetConnection), and anything else is Error.
        /// sslCertIssue is only ever set to true here, never reset, so the caller must pass it in
        /// as false. The default timeout of 0 is handed through to Server.IsServerValid unchanged.
        /// </summary>
        public ServerState Exists(ref bool sslCertIssue, int timeout = 0)
        {
            bool valid = false;
            bool timedOut = false;
            bool noInternetConnection = false;
            try
            {
                valid = Server.IsServerValid(MwdServerName, timeout);
            }
            catch (Exception ex)
            {
                // A TLS trust or secure-channel failure, nested two levels down, marks a
                // certificate problem. This also skips the fallback probe below, so the result
                // becomes Error unless the caller acts on sslCertIssue.
                if (ex.InnerException != null && ex.InnerException.InnerException != null && ex.InnerException.InnerException is WebException)
                {
                    var e = ex.InnerException.InnerException as WebException;
                    if (e.Status == WebExceptionStatus.TrustFailure || e.Status == WebExceptionStatus.SecureChannelFailure)
                    {
                        sslCertIssue = true;
                    }
                }
                else if (ex.InnerException != null && ex.InnerException.Message.Contains("A task was canceled."))
                {
                    timedOut = true;
                    valid = false;
                }
                // Fallback probe: requests the login endpoint with placeholder credentials. Any
                // non-empty response body counts as the server being reachable, whatever the login
                // outcome.
                if (!sslCertIssue && !timedOut)
                {
                    try
                    {
                        string serverUrl = string.Format("{0}/api/v1/user/login?username=testusername&password=testpassword", Settings.MwdApiBaseUrl(MwdServerName));
                        WebClient client = new WebClient();
                        Stream stream = client.OpenRead(serverUrl);
                        StreamReader reader = new StreamReader(stream);
                        String content = reader.ReadToEnd();
                        valid = !string.IsNullOrEmpty(content);
                    }
                    catch (Exception ex1)
                    {
                        valid = false;
                        // An unresolved host name is the only failure mapped to
                        // noInternetConnection. Other probe errors leave it as Error.
                        if (ex1.Message.Contains("The remote name could not be resolved:"))
                        {
                            noInternetConnection = true;
                        }
                    }
                }
            }
            if (valid == true)
                return ServerState.Reachable;
            else if (timedOut == true)
                return ServerState.NotReachable;
            else if (noInternetConnection == true)
                return ServerState.noInternetConnection;
            else
                return ServerState.Error;
        }
        public string LoginOfficeFile(string username, string password)
        {
            var result = User.LoginForOfficeFile(username, password, MwdServerName);
            return result;
        }
        /// <summary>
        /// Blocks on the server log-off and then clears SessionId locally, whatever the server
        /// answered.
        /// </summary>
        public bool LogOff()
        {
            var result = User.LogOff(SessionId, MwdServerName).Result;
            SessionId = "";
            return result;
        }
        /// <summary>
        /// Repeats Login with the credentials stored by the last Login call and blocks until it
        /// completes. Before any Login has run, both credentials are still null.
        /// </summary>
        public User Relogin()
        {
            var user = Login(Username, Password, AppGlobals.Version, UseMyCurrentLogin).Result;
            SessionId = user.SessionId;
            return user;

        }
        /// <summary>
        /// Stores the credentials first, so Relogin and ServerCall can reuse them. Windows login
        /// sends only the server name and client version. Otherwise Login2 also sends both device
        /// identifiers and the OneDrive/SharePoint flag derived in the constructor.
        /// </summary>
        public async Task<User> Login(string username, string password, string clientVersion, bool useMyCurrentLogin)
        {
            Username = username;
            Password = password;
            UseMyCurrentLogin = useMyCurrentLogin;
            User user = null;
            if (useMyCurrentLogin == true)
            {
                user = await User.Login(MwdServerName, clientVersion);
            }
            else
            {
                user = await User.Login2(username, password, clientVersion, MwdServerName, _deviceIdentifier, _deviceIdentifier2, _supportsOneDriveSharePointShares);
            }
            SessionId = user.SessionId;
            return user;
        }
        /// <summary>
        /// Adopts the given sessionId as this instance's session once the user lookup returns.
        /// </summary>
        public async Task<User>GetUser(string sessionId, string username)
        {
            var result = await User.GetUser(sessionId, username, MwdServerName);
            SessionId = sessionId;
            return result;
        }
        /// <summary>
        /// An empty path is logged as "\\". At the root, listed either as "\\" or "", the first
        /// character of every entry's FullName and Name is upper-cased, so "shared" becomes
        /// "Shared". Deeper levels are returned as the server sent them.
        /// </summary>
        public async Task<OperationResult<List<FileSystemInfoEx>>> FolderGetChildren(string path)
        {
            Log.LogInformation("FolderGetChildren, path: {0}", path.Length > 0 ? path : "\\");
            var result = new OperationResult<List<FileSystemInfoEx>>();
            if (UseMyCurrentLogin == true)
            {
                // Windows login lists through GetChildrenWin, which gets neither the hidden-files
                // flag, the compression setting nor the virtual drive events.
                result = await Folder.GetChildrenWin(MwdServerName, CurrentLogin, path);
            }
            else
            {
                result = await Folder.GetChildren(MwdServerName, MwdServerVersion, SessionId, path, _supportsGetChildrenHiddenFiles, SupportsCompression, _virtualDriveEvents);
            }
            if (result.Success == true)
            {
                if (path.Equals("\\") || path.Equals(""))
                {
                    foreach (FileSystemInfoEx f in result.Result)
                    {
                        f.FullName = f.FullName.First().ToString().ToUpper() + f.FullName.Substring(1);
                        f.Name = f.Name.First().ToString().ToUpper() + f.Name.Substring(1);
                    }
                }
            }
            return result;
        }
        public OperationResult<string> GetServerVersion()
        {
            return Server.GetServerVersion(MwdServerName);
        }
        public async Task<string[]>GetAllowedFileTypesList()
        {
            var result = await Server.GetAllowedFileTypesList(MwdServerName);
            return result;
        }
        public async Task<string[]> GetBlockedFileTypesList()
        {
            var result = await Server.GetBlockedFileTypesList(MwdServerName);
            return result;
        }
        public string GetMinMapperClientVersionSupported()
        {
            return Server.GetMinMapperClientVersionSupported(MwdServerName);
        }
        public OperationResult<List<MwdShare>> GetDriveLetters()
        {
            return Server.GetDriveLetters(MwdServerName);
        }

        /// <summary>
        /// Returns MaxFileSizeLimit in Bytes
        /// </summary>
        public double GetMaxFileSizeLimit()
        {
            return Server.GetMaxFileSizeLimit(MwdServerName);
        }

        #region MapperFunctions
        public bool IsMapperClientEnabled()
        {
            return Server.IsMapperClientEnabled(MwdServerName);
        }
        #endregion

        public TwoFactorAuthSettings GetTwoFactorAuthSettings()
        {
            return Server.GetTwoFactorAuthSettings(MwdServerName);
        }

        public SupportedAuths GetSupportedAuths()
        {
            return Server.GetSupportedAuths(MwdServerName);
        }

        public bool RequireSSL()
        {
            return Server.RequireSSL(MwdServerName);
        }
        public bool SupportsMultipleDriveLetters()
        {
            return Server.SupportsMultipleDriveLetters(MwdServerName);
        }
        public bool RequiresEmailAsUsername()
        {
            return Server.RequiresEmailAsUsername(MwdServerName);
        }
        /// <summary>
        /// Chooses the configuration endpoint from the argument, not from UseMyCurrentLogin. Both
        /// endpoints are sent SessionId.
        /// </summary>
        public async Task<MwdServerConfig> GetServerConfig(bool useMyCurrentCredentials)
        {
            if (useMyCurrentCredentials)
            {
                return await Server.GetServerConfigWin(MwdServerName, SessionId);
            }
            else
            {
                return await Server.GetServerConfig(MwdServerName, SessionId);
            }
        }
        public MwdServerConfig2 GetServerConfig2(bool useMyCurrentCredentials, bool throwIfError = false, bool includeOneDriveSharePointShares = false)
        {
            var result = Server.GetServerConfig2(MwdServerName, SessionId, throwIfError, includeOneDriveSharePointShares);
            return result;
        }
        /// <summary>
        /// Takes the server name as an argument instead of using MwdServerName, so it can query a
        /// server other than this instance's.
        /// </summary>
        public MwdServerConfig GetServerConfigPre(string mwdServerName, bool throwIfError)
        {
            return Server.GetServerConfigPre(mwdServerName, throwIfError);
        }
        public byte[] GetServerLogo()
        {
            return Server.GetServerLogo(MwdServerName);
        }
        /// <summary>
        /// for servers before 6.0.0.40
        /// </summary>
        [System.ComponentModel.Description("for servers before 6.0.0.40")]
        [Obsolete("only for servers before 6.0.0.40. For newer use GetServerLogo()")] 
        public byte[] GetServerLogoV1()
        {
            return Server.GetServerLogoV1(MwdServerName);
        }
        /// <summary>
        /// Normalizes the path before listing: "\\" becomes "" and trailing backslashes are
        /// trimmed, so "Docs\\" becomes "Docs". The root re-capitalization here repeats what
        /// FolderGetChildren already did for "", which leaves the names unchanged.
        /// </summary>
        public OperationResult<List<FileSystemInfoEx>> FolderGetChildrenStatic(string path)
        {
            var operationResult = new OperationResult<List<FileSystemInfoEx>>();

            string pathForCall = path == "\\" ? "" : path.TrimEnd('\\');
            // Blocks on the async listing. The second capitalization pass reads
            // operationResult.Result without checking Success.
            operationResult = FolderGetChildren(pathForCall).Result;

            if (path.Equals("\\"))
            {
                foreach (FileSystemInfoEx f in operationResult.Result)
                {
                    f.FullName = f.FullName.First().ToString().ToUpper() + f.FullName.Substring(1);
                    f.Name = f.Name.First().ToString().ToUpper() + f.Name.Substring(1);
                }
            }
            return operationResult;
        }
        /// <summary>
        /// The lock-API flag is passed on both branches, so reads follow the same version rule as
        /// locking.
        /// </summary>
        public async Task<byte[]> FileReadFileAsync(string path, long startIndex, int count)
        {
            Log.LogInformation("FileReadFile, path: {0}, startIndex: {1}, count: {2}", path, startIndex, count);
            if (UseMyCurrentLogin == true)
            {
                return await File.ReadFileWin(MwdServerName, SessionId, CurrentLogin, path, startIndex, count, _supportsNewLockAPI);
            }
            else
            {
                return await File.ReadFile(MwdServerName, SessionId, path, startIndex, count, _supportsNewLockAPI);
            }
        }
        /// <summary>
        /// Blocking wrapper. Every sync method below waits on its async twin the same way, so a
        /// failure surfaces as AggregateException, which is the shape ServerCall inspects.
        /// </summary>
        public byte[] FileReadFile(string path, long startIndex, int count)
        {
            var result = FileReadFileAsync(path, startIndex, count).Result;
            return result;
        }


        /// <summary>
        ///  Gets share link status result
        /// </summary>
        public ShareLinkSettingsMapperVM FileGetPublicShareSettings(string path)
        {
            var shareLinkSettingsMapperVM = File.GetPublicShareLinkSettings(MwdServerName, SessionId, path);
            return shareLinkSettingsMapperVM;
        }

        /// <summary>
        /// Creates a share link.
        /// </summary>
        public string FileShareFile(string path, bool allowUpload, bool allowDownload, bool allowEdit, string password, int expiresAfterDays, int maxDownloads)
        {
            var result = File.SharePublicly(MwdServerName, SessionId, path, allowUpload, allowDownload, allowEdit, password, expiresAfterDays, maxDownloads);
            return result;
        }

        /// <summary>
        /// Blocks with Wait until the server-side copy finishes. There is no Windows-login branch,
        /// so it always uses SessionId.
        /// </summary>
        public void FileSaveCopy(string path, string destination)
        {
            Log.LogInformation("FileCreateCopy, path: {0}, destination: {1}", path, destination);
            File.SaveCopy(MwdServerName, SessionId, path, destination).Wait();
        }

        public async Task<bool> FolderCreateDirectoryAsync(string path, string name)
        {
            Log.LogInformation("FolderCreateDirectory, path: {0}, name: {1}", path, name);
            if (UseMyCurrentLogin == true)
            {
                return await Folder.CreateDirectoryWin(MwdServerName, CurrentLogin, path, name);
            }
            else
            {
                return await Folder.CreateDirectory(MwdServerName, SessionId, path, name);
            }
        }
        public bool FolderCreateDirectory(string path, string name)
        {
            var result = FolderCreateDirectoryAsync(path, name).Result;
            return result;
        }
        public async Task<bool> FileCreateFileAsync(string path)
        {
            Log.LogInformation("FileCreateFile, path: {0}", path);
            if (UseMyCurrentLogin == true)
            {
                return await File.CreateFileWin(MwdServerName, CurrentLogin, path);
            }
            else
            {
                return await File.CreateFile(MwdServerName, SessionId, path);
            }
        }
        public bool FileCreateFile(string path)
        {
            var result = FileCreateFileAsync(path).Result;
            return result;
        }
        public async Task<string> FileCreateOfficeFileAsync(string path, string ext)
        {
            Log.LogInformation("FileCreateOfficeFile, path: {0}, ext:{1}", path, ext);
            if (UseMyCurrentLogin == true)
            {
                return await File.CreateOfficeFileWin(MwdServerName, CurrentLogin, path, ext);
            }
            else
            {
                return await File.CreateOfficeFile(MwdServerName, SessionId, path, ext);
            }
        }
        public async Task<FileSystemInfoEx> FileCreateFile2Async(string path)
        {
            Log.LogInformation("FileCreateFile2, path: {0}", path);
            if (UseMyCurrentLogin == true)
            {
                return await File.CreateFile2Win(MwdServerName, CurrentLogin, path);
            }
            else
            {
                return await File.CreateFile2(MwdServerName, SessionId, path);
            }
        }
        public string FileCreateOfficeFile(string path, string ext)
        {
            var result = FileCreateOfficeFileAsync(path, ext).Result;
            return result;
        }

        public async Task<bool> BlockFileAsync(string filePath)
        {
            Log.LogInformation("BlockFile, path: {0}", filePath);
            if (UseMyCurrentLogin == true)
            {
                return await File.BlockFileWin(MwdServerName, CurrentLogin, filePath);
            }
            else
            {
                return await File.BlockFile(MwdServerName, SessionId, filePath);
            }
        }
        public FileSystemInfoEx FileCreateFile2(string path)
        {
            var result = FileCreateFile2Async(path).Result;
            return result;
        }
        public bool BlockFile(string filePath)
        {
            var result = BlockFileAsync(filePath).Result;
            return result;
        }
        public async Task<bool> FileSetLengthAsync(string path, long totalLength)
        {
            Log.LogInformation("FileSetLength, path: {0}, totalLength: {1}", path, totalLength);
            if (UseMyCurrentLogin == true)
            {
                return await File.SetFileLengthWin(MwdServerName, CurrentLogin, path, totalLength);
            }
            else
            {
                return await File.SetFileLength(MwdServerName, SessionId, path, totalLength);
            }
        }
        public bool FileSetLength(string path, long totalLength)
        {
            var result = FileSetLengthAsync(path, totalLength).Result;
            return result;
        }
        public async Task<bool> FileWriteFileAsync(string path, long startIndex, long totalLength, byte[] content, bool multipleCalls)
        {
            Log.LogInformation("FileWriteFile, path: {0}, startIndex: {1}, totalLength: {2}", path, startIndex, totalLength);
            if (UseMyCurrentLogin == true)
            {
                return await File.WriteFileWin(MwdServerName, CurrentLogin, path, startIndex, totalLength, content, multipleCalls);
            }
            else
            {
                return await File.WriteFile(MwdServerName, SessionId, path, startIndex, totalLength, content, multipleCalls);
            }
        }
        public bool FileWriteFile(string path, long startIndex, long totalLength, byte[] content, bool multipleCalls)
        {
            var result = FileWriteFileAsync(path, startIndex, totalLength, content, multipleCalls).Result;
            return result;
        }
        public async Task<FileSystemInfoEx> FileWriteFile2Async(string path, long startIndex, long totalLength, byte[] content, bool multipleCalls)
        {
            Log.LogInformation("FileWriteFile2Async, path: {0}, startIndex: {1}, totalLength: {2}", path, startIndex, totalLength);
            if (UseMyCurrentLogin == true)
            {
                return await File.WriteFile2Win(MwdServerName, SessionId, CurrentLogin, path, startIndex, totalLength, content, multipleCalls, _supportsWriteFile3API);
            }
            else
            {
                return await File.WriteFile3(MwdServerName, SessionId, path, startIndex, totalLength, content, _supportsWriteFile3API);
            }
        }
        public FileSystemInfoEx FileWriteFile2(string path, long startIndex, long totalLength, byte[] content, bool multipleCalls)
        {
            var result = FileWriteFile2Async(path, startIndex, totalLength, content, multipleCalls).Result;
            return result;
        }
        public async Task<bool> FolderDeleteDirectoryAsync(string path)
        {
            Log.LogInformation("FolderDeleteDirectory, path: {0}", path);
            if (UseMyCurrentLogin == true)
            {
                return await Folder.DeleteDirectoryWin(MwdServerName, CurrentLogin, path);
            }
            else
            {
                return await Folder.DeleteDirectory(MwdServerName, SessionId, path);
            }
        }
        public bool FolderDeleteDirectory(string path)
        {
            var result = FolderDeleteDirectoryAsync(path).Result;
            return result;
        }
        public async Task<bool> FileDeleteFileAsync(string path)
        {
            Log.LogInformation("FileDeleteFile, path: {0}", path);
            if (UseMyCurrentLogin == true)
            {
                return await File.DeleteFileWin(MwdServerName, CurrentLogin, path);
            }
            else
            {
                return await File.DeleteFile(MwdServerName, SessionId, path);
            }
        }
        public bool FileDeleteFile(string path)
        {
            var result = FileDeleteFileAsync(path).Result;
            return result;
        }
        public async Task<FileSystemInfoEx> FolderGetDirectoryInfoAsync(string path)
        {
            Log.LogInformation("FolderGetDirectoryInfo, path: {0}", path);
            if (UseMyCurrentLogin == true)
            {
                return await Folder.GetDirectoryInfoWin(MwdServerName, CurrentLogin, path);
            }
            else
            {
                return await Folder.GetDirectoryInfo(MwdServerName, SessionId, path);
            }
        }
        public FileSystemInfoEx FolderGetDirectoryInfo(string path)
        {
            return FolderGetDirectoryInfoAsync(path).Result;
        }
        public async Task<FileSystemInfoEx> FileGetFileInfoAsync(string path)
        {
            Log.LogInformation("FileGetFileInfo, path: {0}", path);
            if (UseMyCurrentLogin == true)
            {
                return await File.GetFileInfoWin(MwdServerName, CurrentLogin, path);
            }
            else
            {
                return await File.GetFileInfo(MwdServerName, SessionId, path);
            }
        }
        public FileSystemInfoEx FileGetFileInfo(string path)
        {
            return FileGetFileInfoAsync(path).Result;
        }
        public async Task<bool> FolderMoveDirectoryAsync(string sourcePath, string destPath)
        {
            Log.LogInformation("FolderMoveDirectory, source: {0}, dest: {1}", sourcePath, destPath);
            if (UseMyCurrentLogin == true)
            {
                return await Folder.MoveDirectoryWin(MwdServerName, CurrentLogin, sourcePath, destPath);
            }
            else
            {
                return await Folder.MoveDirectory(MwdServerName, SessionId, sourcePath, destPath);
            }
        }
        public bool FolderMoveDirectory(string sourcePath, string destPath)
        {
            return FolderMoveDirectoryAsync(sourcePath, destPath).Result;
        }
        public async Task<bool> FileMoveFileAsync(string sourcePath, string destPath)
        {
            Log.LogInformation("FileMoveFile, source: {0}, dest: {1}", sourcePath, destPath);
            if (UseMyCurrentLogin == true)
            {
                return await File.MoveFileWin(MwdServerName, CurrentLogin, sourcePath, destPath);
            }
            else
            {
                return await File.MoveFile(MwdServerName, SessionId, sourcePath, destPath);
            }
        }
        public bool FileMoveFile(string sourcePath, string destPath)
        {
            return FileMoveFileAsync(sourcePath, destPath).Result;
        }
        public async Task<FileSystemInfoEx> FileMoveFile2Async(string sourcePath, string destPath)
        {
            Log.LogInformation("FileMoveFile2, source: {0}, dest: {1}", sourcePath, destPath);
            if (UseMyCurrentLogin == true)
            {
                return await File.MoveFile2Win(MwdServerName, CurrentLogin, sourcePath, destPath);
            }
            else
            {
                return await File.MoveFile2(MwdServerName, SessionId, sourcePath, destPath);
            }
        }
        public FileSystemInfoEx FileMoveFile2(string sourcePath, string destPath)
        {
            return FileMoveFile2Async(sourcePath, destPath).Result;
        }
        public async Task<bool> FileSetFileAttributesAsync(string path, FileAttributes fileAttributes)
        {
            Log.LogInformation("FileSetFileAttributes, path: {0}, fileAttributes: {1}", path, fileAttributes.ToString());
            if (UseMyCurrentLogin == true)
            {
                return await File.SetFileAttributesWin(MwdServerName, CurrentLogin, path, fileAttributes);
            }
            else
            {
                return await File.SetFileAttributes(MwdServerName, SessionId, path, fileAttributes);
            }
        }
        public bool FileSetFileAttributes(string path, FileAttributes fileAttributes)
        {
            return FileSetFileAttributesAsync(path, fileAttributes).Result;
        }

        /// <summary>
        /// When the server predates the new lock API, this returns false at once, without logging
        /// or contacting the server. Callers cannot tell this apart from a refused lock.
        /// </summary>
        public async Task<bool> FileLockFileAsync(string path)
        {
            if (_supportsNewLockAPI)
            {
                Log.LogInformation("FileLockFile, path: {0}", path);
                if (UseMyCurrentLogin == true)
                {
                    return await File.LockFileWin(MwdServerName, SessionId, CurrentLogin, path);
                }
                else
                {
                    return await File.LockFile(MwdServerName, SessionId, path);
                }
            } else
            {
                return false;
            }
        }
        public bool FileLockFile(string path)
        {
            return FileLockFileAsync(path).Result;
        }
        /// <summary>
        /// Private, so it is reached only through FileUnlockFile. Unlike locking, it is not gated
        /// on _supportsNewLockAPI.
        /// </summary>
        private async Task<bool> FileUnlockFileAsync(string path)
        {
            Log.LogInformation("FileUnlockFile, path: {0}", path);
            if (UseMyCurrentLogin == true)
            {
                return await File.UnlockFileWin(MwdServerName, SessionId, CurrentLogin, path);
            }
            else
            {
                return await File.UnlockFile(MwdServerName, SessionId, path);
            }
        }
        public bool FileUnlockFile(string path)
        {
            return FileUnlockFileAsync(path).Result;
        }
        public async Task<bool> FileIsLockedAsync(string path)
        {
            Log.LogInformation("FileIsLocked, path: {0}", path);
            if (UseMyCurrentLogin == true)
            {
                return await File.IsLockedWin(MwdServerName, SessionId, CurrentLogin, path);
            }
            else
            {
                return await File.IsLocked(MwdServerName, SessionId, path);
            }
        }
        public bool FileIsLocked(string path)
        {
            return FileIsLockedAsync(path).Result;
        }
        /// <summary>
        /// Both branches pass SessionId. The Windows branch does not pass CurrentLogin, unlike most
        /// other Win variants in this class.
        /// </summary>
        public async Task<OperationResult<bool>> IsDirectoryAccessibleAsync(string folderPath)
        {
            Log.LogInformation("IsDirectoryAccessible, folderPath: {0}", folderPath);
            if (UseMyCurrentLogin == true)
            {
                return await Folder.IsDirectoryAccessibleWin(MwdServerName, SessionId, folderPath);
            }
            else
            {
                return await Folder.IsDirectoryAccessible(MwdServerName, SessionId, folderPath);
            }
        }

        public OperationResult<bool> IsDirectoryAccessible(string folderPath)
        {
            return IsDirectoryAccessibleAsync(folderPath).Result;
        }
    }
}
