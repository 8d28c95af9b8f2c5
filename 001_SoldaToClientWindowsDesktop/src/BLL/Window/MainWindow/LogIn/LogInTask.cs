/*
 * Runs the whole sign-in sequence against one server and turns the outcome into a single
 * LogInTaskResult. It authenticates the user and refuses two-factor servers older than 7.0.0.173.
 * It then fetches the root folder listing and the server configuration, falling back to the legacy
 * configuration request, and checks the server and mapper client versions. Finally it rebuilds the
 * configured share list so that it only holds shares whose paths appear in the root listing. Every
 * refusal returns IsSuccessful false, some after a message box, so the caller only needs to test
 * that flag and ErrorMessage.
 */
using AlviZa.MwdServerBLL;
using AlviZa.SoldaToServerBLL.DTO;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks.Legacy;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using SoldaTo.Client.Windows.Desktop.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn
{
    public class LogInTask : BaseTask<Task<LogInTaskResult>>
    {
        private MwdServer _server = null;
        private string _serverName = string.Empty;
        private string _userName = string.Empty;
        private string _password = string.Empty;
        private IMainWindowView _mainView;

        public LogInTask(IMainWindowView mainView, MwdServer server, string serverName, string username, string password)
           
        {
            _server = server;
            _serverName = serverName;
            _userName = username;
            _password = password;
            _mainView = mainView;
        }

        /// <summary>
        /// Each early return leaves every other result field at its default, so callers must not
        /// read ServerConfig, RootFolderContent or SessionID unless IsSuccessful is true.
        /// </summary>
        public override async Task<LogInTaskResult> Run()
        {


            ITask<Task<User>> logInUserTask = new LogInUserTask(_server, _userName, _password);
            // A null user means authentication failed and ends the sequence with no error text.
            var user = await logInUserTask.Run();
            if (user == null)
            {
                return new LogInTaskResult() { IsSuccessful = false };
            }

            // When Duo is required, the user object alone is not enough: the login task must also
            // have reached Completed, otherwise the second factor is treated as unfinished.
            if (user.SecureDuoRequired && logInUserTask.Status != ElleVio.Task.TaskStatus.Completed)
            {
                return new LogInTaskResult() { IsSuccessful = false };
            }

            // The server's version string has to parse as a System.Version, and it is reused
            // further down for the second two-factor check.
            Version serverVersion = new Version(_server.ServerVersion);
            if (serverVersion < new Version("7.0.0.173") && _server.GetTwoFactorAuthSettings().Enabled)
            {
                MessageBox.Show("Your login was unsuccessful.  The SoldaTo server you are connecting to requires an upgrade to support the Duo universal prompt.  Please contact your administrator for assistance.", "MWD Client for Windows", MessageBoxButton.OK, MessageBoxImage.Error);
                return new LogInTaskResult() { IsSuccessful = false };
            }

            ITask<Task<OperationResult<List<Models.FileSystemInfoEx>>>> getRootFolderTask = new GetRootFolderTask(_server);
            // The root-folder request is started before the configuration is fetched, and WhenAll
            // waits until both have finished, so their Result properties can be read below without
            // blocking.
            var getRootFolderPerform = getRootFolderTask.Run();

            ITask<Task<MwdServerConfig2>> getServerConfigTask = new GetServerConfigurationTask(_server, "5.4.1.3");
            var serverConfigTask = getServerConfigTask.Run();

            await Task.WhenAll(serverConfigTask, getRootFolderPerform);

            // A failed listing passes the server's message through as ErrorMessage.
            if (!getRootFolderPerform.Result.Success)
            {
                return new LogInTaskResult { IsSuccessful = false, ErrorMessage = getRootFolderPerform.Result.Message };
            }
            else if (getRootFolderPerform.Result.Result.Count == 0) //No shares
            {
                // The notice is shown unless Duo is required and SessionId equals the empty
                // string, so a user who got through the second factor or never needed it sees it.
                if (!user.SecureDuoRequired || (user.SecureDuoRequired && user.SessionId != string.Empty))
                    System.Windows.MessageBox.Show(string.Format("The System Administrator has not provisioned your account for remote access to any shares, please contact your internal IT Department.", Array.Empty<object>()), "Get root folder error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);

                return new LogInTaskResult() { IsSuccessful = false };
            }

            var useSMB = false;
            var serverConfig = serverConfigTask.Result;
            // If the current configuration request failed, the legacy request is tried once; only
            // when both fail does login stop with a fixed message.
            if (!serverConfig.IsSuccess)
            {
                ITask<Task<MwdServerConfig2>> getLegacyServerConfigTask = new LogInLegacyTask(_server);
                var legacyConfigTask = await getLegacyServerConfigTask.Run();
                serverConfig = legacyConfigTask;

                if (!serverConfig.IsSuccess)
                {
                    return new LogInTaskResult() { IsSuccessful = false, ErrorMessage = "Unable to fetch the server configuration" };
                }

            }

            if (!serverConfig.MapperClientEnabled) //app not enabled
            {
                MessageBox.Show(string.Format("Mapper Client is not enabled for usage by the Administrator!", Array.Empty<object>()), "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                //go back to login
                return new LogInTaskResult() { IsSuccessful = false };
            }
            
            if (serverVersion < new Version("7.0.0.173") && serverConfig.TwoFactorAutSettings.Enabled)
            {
                MessageBox.Show("Your login was unsuccessful.  The SoldaTo server you are connecting to requires an upgrade to support the Duo universal prompt.  Please contact your administrator for assistance.", "MWD Client for Windows", MessageBoxButton.OK, MessageBoxImage.Error);
                return new LogInTaskResult() { IsSuccessful = false };
            }

            // Both version checks return only a bool, and a false from either ends login with
            // ErrorMessage left empty.
            ITask<bool> validateServerTask = new ServerVersionTask(serverConfig.ServerVersion, "5.4.1.3");
            if (!validateServerTask.Run())
            {
                return new LogInTaskResult { IsSuccessful = false };
            }
            ITask<bool> validateMapperClientTask = new MapperVersionTask(MainWindowGlobals.MwdClientVersion, serverConfig.MapperClientMinSupportedVersion);
            if (!validateMapperClientTask.Run())
            {
                return new LogInTaskResult { IsSuccessful = false };
            }

            // The configured share list is rebuilt here: entries with a blank drive letter, or
            // whose paths are missing from the root listing, are dropped, and names are matched to
            // root entries ignoring case.
            var shares = new List<MwdShare>();

            // When the configuration has no share list, no filtering happens and the no-shares
            // check below is skipped as well.
            if (serverConfig.mwdShares != null)
            {
                var availableShares = getRootFolderPerform.Result.Result;

                foreach (var share in serverConfig.mwdShares)
                {
                    if (share.DriveLetter.Trim().Length == 0)
                        continue;

                    // A share without allowed paths maps one server path; it is kept only if a
                    // root entry has the same name, and its path is wrapped as "//name//", so
                    // "Docs" becomes "//Docs//".
                    if (share.AllowedPaths.Length == 0)
                    {
                        if (availableShares.FirstOrDefault(x => x.Name.ToLower() == share.SharePath.ToLower()) != null)
                        {
                            shares.Add(new MwdShare()
                            {
                                SharePath = string.Format("//{0}//", share.SharePath),
                                DriveLetter = share.DriveLetter,
                                RootDrive = share.RootDrive,
                                DownloadEnabled = share.DownloadEnabled,
                                MapperClientEnabled = share.MapperClientEnabled,
                                ProviderType = share.ProviderType,
                                IsStorageApi = share.IsStorageApi
                            });
                        }
                        else if (share.SharePath.ToLower().Equals("home folder"))
                        {
                            // "home folder" maps to the first root entry whose name starts with
                            // "home." or with "home ", as in the allowed-paths branch below.
                            var userHomeShare = availableShares.FirstOrDefault(x => x.Name.ToLower().StartsWith("home.") || x.Name.ToLower().StartsWith("home "));
                            if (userHomeShare != null)
                            {
                                shares.Add(new MwdShare()
                                {
                                    SharePath = string.Format("//{0}//", userHomeShare.Name),
                                    DriveLetter = share.DriveLetter,
                                    RootDrive = share.RootDrive,
                                    ProviderType = share.ProviderType,
                                    IsStorageApi = share.IsStorageApi,
                                    DownloadEnabled = share.DownloadEnabled,
                                    MapperClientEnabled = share.MapperClientEnabled
                                });
                            }
                        }
                    }
                    else if (share.AllowedPaths.Length > 0)
                    {
                        // A share with allowed paths combines several root entries under one drive
                        // letter; its SharePath stays empty unless exactly one path survives
                        // filtering.
                        MwdShare sharedFolder = new MwdShare()
                        {
                            DriveLetter = share.DriveLetter,
                            SharePath = "",
                            RootDrive = share.RootDrive,
                            DownloadEnabled = true,
                            MapperClientEnabled = share.MapperClientEnabled,
                            ProviderType = share.ProviderType
                        };

                        var stackedShares = new List<StackedShare>();
                        var filteredAllowedPaths = new List<string>();
                        // AllowedPaths and StackedShares are read as parallel arrays by index i;
                        // without StackedShares each path gets download enabled, no storage API
                        // and an empty provider type.
                        for (int i = 0; i < share.AllowedPaths.Length; i++)
                        {
                            var path = share.AllowedPaths[i];
                            string providerType = string.Empty;
                            bool downloadEnabled = true;
                            bool isStorageApi = false;
                            if (share.StackedShares != null)
                            {
                                downloadEnabled = share.StackedShares[i].DownloadEnabled;
                                isStorageApi = share.StackedShares[i].IsStorageApi;
                                providerType = share.StackedShares[i].ProviderType;
                            }
                            // stackedShares and filteredAllowedPaths are always appended together,
                            // so their indexes stay aligned and stackedShares[0] below belongs to
                            // filteredAllowedPaths[0].
                            if (availableShares.Exists(x => x.Name.ToLower() == path.ToLower()))
                            {
                                stackedShares.Add(new StackedShare { ShareName = path, DownloadEnabled = downloadEnabled, ProviderType = providerType, IsStorageApi = isStorageApi });
                                filteredAllowedPaths.Add(path);
                            }
                            else if (path.ToLower().Equals("home folder"))
                            {
                                // Here the home entry is taken from the root listing itself, so
                                // its real name, provider type and storage flag replace the
                                // allowed path "home folder".
                                var userHomeShare = availableShares.FirstOrDefault(x => x.Name.ToLower().StartsWith("home "));
                                if (userHomeShare != null)
                                {
                                    stackedShares.Add(new StackedShare { ShareName = userHomeShare.Name, DownloadEnabled = downloadEnabled, ProviderType = userHomeShare.ProviderType, IsStorageApi = userHomeShare.IsStorageApi });
                                    filteredAllowedPaths.Add(userHomeShare.Name);
                                }
                            }
                        }

                        sharedFolder.AllowedPaths = filteredAllowedPaths.ToArray();
                        sharedFolder.StackedShares = stackedShares.ToArray();

                        if (filteredAllowedPaths.Count > 0)
                        {
                            // A single surviving path collapses to a plain share: with
                            // AllowedPaths {"Docs", "Gone"} and only Docs in the listing,
                            // SharePath becomes "//Docs//", both arrays are cleared and
                            // DownloadEnabled comes from the Docs stacked entry. With no survivors
                            // the share is dropped.
                            if (filteredAllowedPaths.Count == 1)
                            {
                                sharedFolder.SharePath = string.Format("//{0}//", filteredAllowedPaths[0]);
                                sharedFolder.AllowedPaths = null;
                                sharedFolder.StackedShares = null;
                                sharedFolder.DownloadEnabled = stackedShares[0].DownloadEnabled;
                            }

                            shares.Add(sharedFolder);
                        }
                    }

                }

                // The filtered list replaces the configuration's list, so ServerConfig in the
                // result only holds mappable shares.
                serverConfig.mwdShares = shares.ToArray();
                if (serverConfig.mwdShares.Length == 0) //no shares
                {
                    System.Windows.MessageBox.Show(string.Format("The System Administrator has not provisioned your account for remote access to any shares, please contact your internal IT Department.", Array.Empty<object>()), "No Shares Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return new LogInTaskResult() { IsSuccessful = false };
                }
            }

            var result = new LogInTaskResult
            {
                AllowedFileTypesList = serverConfig.allowedFileTypes,
                BlockedFileTypesList = serverConfig.blockedFileTypes,
                IsSuccessful = true
            };

            var version5333 = new Version("5.3.3.0");
            var server = new Version(serverConfig.ServerVersion);
            if (server >= version5333)
            {
                result.MaxFileSizeClient = serverConfig.MapDriveClientFileSizeLimit;
                result.MaxFileSizeGlobal = serverConfig.MaxFileSizeLimit;
            }
            else
            {
                result.MaxFileSizeClient = serverConfig.MaxFileSizeLimit;
            }

            result.PathPrefix = "";
            result.ServerVersion = new Version(serverConfig.ServerVersion);
            result.UseSMB = useSMB;
            result.ServerConfig = serverConfig;
            result.RootFolderContent = getRootFolderPerform.Result.Result;
            result.SessionID = user.SessionId;
            return result;
        }

        /// <summary>
        /// Returns true only when every entry's decoded FullPathReal starts with two backslashes
        /// and names an existing directory, and an empty list gives true. The loop does not stop
        /// early, so each entry's FullPathReal is rewritten with its decoded value.
        /// </summary>
        private bool UseSMB(List<Models.FileSystemInfoEx> shares)
        {
            bool useSMB = true;

            foreach (Models.FileSystemInfoEx share in shares)
            {
                share.FullPathReal = UrlUtility.UrlDecode(share.FullPathReal);
                if (share.FullPathReal.StartsWith(@"\\"))
                {
                    DirectoryInfo di = new DirectoryInfo(share.FullPathReal);
                    if (di.Exists)
                    {
                        continue;
                    }
                }

                useSMB = false;
            }

            return useSMB;
        }
    }
}
