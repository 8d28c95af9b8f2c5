/*
 * Mounts the shares a login returned as virtual drives, one after another. Run reads the shares
 * from the login's server configuration, or folds them all into one share under the form's letter
 * when multiple letters are off, and asks MountTask.CanDriveBeMounted whether the letters are
 * free. It then builds one HTTP client, one server configuration and one server service that every
 * drive shares. Each share gets its own VirtualDrive, cache folder and mounting point and is
 * mounted through MountTask. Only drives that mounted go into the result, and every message on the
 * way is gathered in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlviZa.HttpClientBLL;
using AlviZa.IOServiceBLL.Types;
using AlviZa.LogServiceBLL.Loggers;
using AlviZa.MwdServerBLL;
using AlviZa.SoldaToServerBLL;
using AlviZa.VirtualDriveBLL;
using AlviZa.VirtualDriveBLL.Types;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn
{
    using VirtualDrive = AlviZa.VirtualDriveBLL.VirtualDrive; // 001's namespace BLL.VirtualDrive hides the class

    public class MountSharesResult
    {
        /// <summary>
        /// Only drives whose MountTask succeeded; empty when the letter check failed or when no
        /// mount worked.
        /// </summary>
        public List<VirtualDrive> Drives { get; } = new List<VirtualDrive>();
        /// <summary>Why a share was not mounted; empty when every share was.</summary>
        public string Message { get; set; } = string.Empty;
        /// <summary>The drives' server calls: their slow-listing events, their notices, their settings.</summary>
        public SoldaToServerService ServerService { get; set; }
        /// <summary>
        /// Built once per Run and used by every drive's server service; it stays null, as does
        /// ServerService, when the letter check stops Run early.
        /// </summary>
        public SoldaToServerConfiguration ServerConfiguration { get; set; }
    }

    /// <summary>
    /// After a login: one drive per share the server gives (or, on a server without several drive
    /// letters, all of them under the form's one letter), the letters checked by
    /// MountTask.CanDriveBeMounted, each drive mounted through MountTask over AlviZa's VirtualDrive.
    /// </summary>
    public class MountSharesTask : BaseTask<Task<MountSharesResult>>
    {
        private readonly MwdServer _server;
        private readonly LogInTaskResult _logInResult;
        /// <summary>
        /// The letter the login form chose; used only when the settings turn multiple drive letters
        /// off.
        /// </summary>
        private readonly string _singleDriveLetter;
        /// <summary>
        /// Handed to the server service and to every drive, so all drives report through the same
        /// event object.
        /// </summary>
        private readonly VirtualDriveEvents _virtualDriveEvents;

        public MountSharesTask(MwdServer server, LogInTaskResult logInResult, string singleDriveLetter, VirtualDriveEvents virtualDriveEvents)
        {
            _server = server;
            _logInResult = logInResult;
            _singleDriveLetter = singleDriveLetter;
            _virtualDriveEvents = virtualDriveEvents;
        }

        public override async Task<MountSharesResult> Run()
        {
            var result = new MountSharesResult();
            var serverConfig = _logInResult.ServerConfig;
            // A configuration without shares gives an empty array, so the steps below run with no
            // drive and need no null checks.
            var shares = serverConfig.mwdShares ?? new MwdShare[0];
            bool singleDrive = !Settings.Default.SupportsMultipleDriveLetters;
            if (singleDrive)
            {
                // Example: share A with allowed paths x and y and share B with none fold into one
                // share at the form's letter whose allowed paths are x, y and B's share name;
                // being single-drive, it is stacked below.
                shares = new[] { new MwdShare { DriveLetter = _singleDriveLetter, SharePath = string.Empty, AllowedPaths = shares.SelectMany(ShareNames).ToArray() } };
            }

            // The check gets this same list object and the loop below filters by it, so a letter
            // the check takes out of the list is not mounted.
            var driveLetters = shares.Select(s => s.DriveLetter).ToList();
            // Letters in use on this machine, from each drive's root name: C:\ gives C.
            var usedDriveLetters = DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0])).ToList();
            var check = MountTask.CanDriveBeMounted(driveLetters, usedDriveLetters, shares);
            // The check's message is kept even when mounting goes on; mount messages are appended
            // to it below.
            result.Message = check.Message;
            if (!check.CanBeMounted)
            {
                return result;
            }

            // One HTTP client with the server's address serves every drive of this login.
            var httpClient = new RaltezaHttpClient(RaltezaServerFactory.Create(), _server.MwdServerName);
            // Transfer sizes, timeout and thread count come from the user settings; the API
            // switches come from what the server reported at login.
            result.ServerConfiguration = SoldaToServerConfiguration.Create(Settings.Default.OperationTimeout, Settings.Default.UploadBufferSize,
                Settings.Default.DownloadChunkSize, false, 0, Settings.Default.DownloadThreadCount, false,
                serverConfig.ApiWriteFile5Enabled, serverConfig.SupportsOneDriveSharePointShares, false);
            result.ServerConfiguration.OptimizeForPerformance = Settings.Default.OptimizeForPerformance;
            result.ServerConfiguration.IncludeOwaspHeaders = Settings.Default.IncludeOwaspHeaders;
            // The login's session id binds every drive's calls to that one session.
            var serverService = SoldaToServerService.Create(httpClient, _logInResult.SessionID, _logInResult.ServerVersion,
                result.ServerConfiguration, _virtualDriveEvents);
            result.ServerService = serverService;

            // CanDriveBeMounted removed the letters that cannot be used.
            foreach (var share in shares.Where(s => driveLetters.Contains(s.DriveLetter)))
            {
                // A stacked drive shows several server folders under one root: always in
                // single-drive mode, otherwise when the share lists allowed paths. Such a drive
                // gets no share name and the server path dav, while a plain share named Docs gets
                // dav/Docs.
                bool stacked = singleDrive || share.AllowedPaths?.Length > 0;
                var configuration = new VirtualDriveConfiguration
                {
                    SingleDrive = singleDrive,
                    RootDrive = share.RootDrive,
                    IsStorageApi = share.IsStorageApi,
                    ServerConfig = serverConfig,
                    StackedShares = singleDrive ? serverConfig.SingleDriveLetterConfiguration?.Shares : share.StackedShares,
                    AllowedSharesList = share.AllowedPaths?.Length > 0 ? share.AllowedPaths : null,
                    BlockedFileTypesList = _logInResult.BlockedFileTypesList,
                    AllowedFileTypesList = _logInResult.AllowedFileTypesList,
                    // MB from the server, -1 for none; the drive takes bytes, 0 for none.
                    MaximumAllowedFileSize = _logInResult.MaxFileSizeClient > 0 ? (long)(_logInResult.MaxFileSizeClient * 1024 * 1024) : 0,
                    ApiWriteFile5 = serverConfig.ApiWriteFile5Enabled,
                    SupportsDirectUploads = serverConfig.SupportsDirectUploads,
                    RefreshDirectoryCache = Settings.Default.CacheRefreshInterval,
                    FileTransferNumberOfThreads = Settings.Default.DownloadThreadCount
                };
                string shareName = stacked ? string.Empty : share.GetShareName();
                // Each letter has its own cache: Z: caches under
                // LocalApplicationData\SoldaTo\Cache\Z.
                var cacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SoldaTo", "Cache", share.DriveLetter.TrimEnd(':'));
                // Every drive gets its own file logger and IO configuration but shares the server
                // service and events built above.
                var virtualDrive = new VirtualDrive(serverService, configuration, new IOServiceConfiguration(cacheFolder), _virtualDriveEvents, new FileLogger());
                var mountingPoint = new VirtualDriveMountingPoint
                {
                    DriveLetter = share.DriveLetter,
                    Point = share.DriveLetter,
                    ShareName = shareName,
                    ServerSharePath = stacked ? "dav" : "dav/" + shareName
                };

                // Mounts run one at a time in share order; a failed mount does not stop the loop.
                var mountResult = await new MountTask(virtualDrive, mountingPoint).Run();
                if (mountResult.Success)
                {
                    result.Drives.Add(virtualDrive);
                }
                // Each non-empty mount message ends with a line break, so several failures stay on
                // separate lines.
                if (!string.IsNullOrEmpty(mountResult.Message))
                {
                    result.Message += mountResult.Message + Environment.NewLine;
                }
            }

            // Run returns normally whether or not any drive mounted; the caller tells by Drives
            // and Message.
            return result;
        }

        /// <summary>The server folders a share stands for: its allowed paths, or its one share path.</summary>
        private static IEnumerable<string> ShareNames(MwdShare share)
        {
            return share.AllowedPaths?.Length > 0 ? share.AllowedPaths : new[] { share.GetShareName() };
        }
    }
}
