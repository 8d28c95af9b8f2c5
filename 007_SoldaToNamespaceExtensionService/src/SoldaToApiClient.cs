/*
 * Connects the namespace extension to the MwdServer session: it checks that a session exists,
 * lists the shares the user may browse, lists folder contents, and runs file actions such as
 * viewing, saving a copy, sharing and creating Office files. The server configuration is cached in
 * a field: GetShares always refreshes it, GetServerConfig loads it only when missing, and the
 * listing and blocking checks read it. Folder listings are rewritten before return, with path
 * prefixes stripped and disallowed files renamed to text placeholders. Authorization and expiry
 * failures are also sent as a string message to a window whose handle is given at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SoldaTo.Client.Windows.Desktop.BLL;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.AppMessages;
using SoldaTo.Client.Windows.Desktop.Models;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using SoldaTo.Client.Windows.Desktop.ElleVio.Utilities;
using SoldaTo.Client.Windows.Desktop.Views;
using SoldaTo.NamespaceExtension.Services.FileSystemModel;
using AlviZa.MwdServerBLL;
using AlviZa.SoldaToServerBLL.DTO;
using System.IO;

namespace SoldaTo.NamespaceExtension.Services
{
    public class SoldaToApiClient
    {
        private readonly MwdServer _server;
        private MwdServerConfig2 _serverConfig = null;
        /// <summary>
        /// Stays zero when the handle text is not an integer, and zero turns off the window
        /// messages in GetChildren.
        /// </summary>
        private int _mainWindowHandle;

        public SoldaToApiClient(MwdServer server, string mainWindowHandle)
        {
            _server = server;
            int val;
            if (int.TryParse(mainWindowHandle, out val))
            {
                _mainWindowHandle = val;
            }
        }

        public FileSystemItem[] GetShares()
        {
            EnsureSessionIsActive();

            _serverConfig = _server.GetServerConfig2(_server.UseMyCurrentLogin, true, _server.SupportsOneDriveSharePointShares);

            if (!_serverConfig.MapperClientEnabled)
            {
                return new FileSystemItem[0];
            }

            var shares = new FileSystemItem[0];

            // The root listing serves as the access list: a share is offered only if a root entry
            // has the same name.
            var accessList = GetChildren("");

            if (_serverConfig.mwdShares != null)
            {
                // && binds before ||, so a share with a root drive is kept when it is not
                // download-enabled and is accessible itself, or when any stacked share under it
                // is; stacks left with no accessible member come back null and are dropped.
                shares = _serverConfig.mwdShares
                    .Where(s => s.RootDrive != null)
                    .Where(s => !s.DownloadEnabled && Accessible(s.SharePath, accessList) || s.StackedShares.Any(ss => !ss.DownloadEnabled && Accessible(ss.ShareName, accessList)))
                    .Select(s => CreateShare(s, accessList))
                    .Where(s => s != null)
                    .ToArray();
            }

            // When the single-drive-letter layout has shares, its result replaces the list built
            // above rather than adding to it.
            if (_serverConfig.SingleDriveLetterConfiguration.Shares?.Count() > 0)
            {
                shares = _serverConfig.SingleDriveLetterConfiguration.Shares
                .Where(s => !s.DownloadEnabled && Accessible(s.ShareName, accessList))
                .Select(s => CreateShare(s, accessList))
                .Where(s => s != null)
                .ToArray();
            }

            return shares;
        }

        public MwdServerConfig2 GetServerConfig()
        {
            // A client made by a new login has not listed the shares yet: the checks need the configuration all the same.
            return _serverConfig ?? (_serverConfig = _server.GetServerConfig2(_server.UseMyCurrentLogin, true, _server.SupportsOneDriveSharePointShares));
        }

        public MwdShare GetShareConfig(string shareName)
        {
            // Backslashes are removed first, so "\Finance\" is looked up as "Finance".
            shareName = shareName.Replace("\\", "");

            var serverConfig = GetServerConfig();

            // Search order is top-level shares by path, then stacked shares wrapped as MwdShare,
            // then single-drive-letter shares; the first level with a match wins, and
            // SingleOrDefault throws if one level has two matches.
            return serverConfig.mwdShares?.Where(s => AreNamesEqual(s.SharePath, shareName))?.SingleOrDefault() ??
                   serverConfig.mwdShares?.SelectMany(s => s.StackedShares.Where(ss => AreNamesEqual(ss.ShareName, shareName)).Select(ss => new MwdShare(ss)))?.SingleOrDefault() ??
                   serverConfig.SingleDriveLetterConfiguration.Shares.Where(s => AreNamesEqual(s.ShareName, shareName)).Select(ss => new MwdShare(ss)).SingleOrDefault();
        }

        static bool Accessible(string shareName, FileSystemItem[] accessList)
        {
            return accessList.Any(ali => AreNamesEqual(ali.Info.Name, shareName));
        }

        /// <summary>
        /// Both names are URL-decoded and lowercased, so "My%20Docs" equals "my docs".
        /// </summary>
        public static bool AreNamesEqual(string name1, string name2)
        {
            return WebUtility.UrlDecode(name1).ToLower() == WebUtility.UrlDecode(name2).ToLower();
        }

        static FileSystemItem CreateShare(MwdShare share, FileSystemItem[] accessList)
        {
            // A stack becomes one entry whose children are the names of its accessible, not
            // download-enabled members, or null when there are none.
            if (share.StackedShares.Length > 0)
            {
                var accessableShares = share.StackedShares.Where(s => !s.DownloadEnabled && Accessible(s.ShareName, accessList)).Select(s => s.ShareName).ToArray();
                if (accessableShares.Length == 0)
                {
                    return null;
                }

                var name = string.IsNullOrEmpty(share.SharePath) ? "<multiple shares>" : share.SharePath;
                if (!string.IsNullOrEmpty(share.DriveLetter))
                {
                    // For example, path "Finance" with drive letter "S:" is shown as "Finance
                    // (S:)"; an empty path shows "<multiple shares>" instead.
                    name += $" ({share.DriveLetter})";
                }

                return new FileSystemItem(name, ItemType.ShareStack, share.RootDrive, accessableShares);
            }

            // Only a plain share has its path URL-decoded here; its root drive goes into Tag.
            return new FileSystemItem(WebUtility.UrlDecode(share.SharePath), ItemType.Share, share.RootDrive);
        }

        static FileSystemItem CreateShare(StackedShare share, FileSystemItem[] accessList)
        {
            var name = WebUtility.UrlDecode(share.ShareName);

            return new FileSystemItem(name, ItemType.Share);
        }


        public FileSystemItem[] GetChildren(string path)
        {
            EnsureSessionIsActive();
            // Blocks on the server task until the listing arrives.
            var fsInfoResult = _server.FolderGetChildren(path).Result;
            if (!fsInfoResult.Success)
            {
                if (fsInfoResult.Message.StartsWith("IOProviderUnathorized"))
                {
                    if (_mainWindowHandle != 0)
                    {
                        var rootPath = Path.GetPathRoot(path);
                        // For "S:\Docs" the root "S:\" holds a colon and is appended on a new
                        // line; other paths send the message alone.
                        var message = rootPath.Contains(':') ? fsInfoResult.Message + "\n" + rootPath : fsInfoResult.Message;
                        WinApi.SendWindowsStringMessage(_mainWindowHandle, 0, message);
                    }
                }
                else if (fsInfoResult.Message == "SessionIsExpired")
                {
                    if (_mainWindowHandle != 0)
                    {
                        WinApi.SendWindowsStringMessage(_mainWindowHandle, 0, fsInfoResult.Message);
                    }
                }

                // An ended session is thrown in the server's words, the text the extension's folders match.
                throw new Exception(fsInfoResult.Message == "SessionIsExpired" ? "Session is expired!" : fsInfoResult.Message);
            }

            var children = fsInfoResult.Result.Select(fi => new FileSystemItem(fi)).ToArray();
            foreach(var child in children)
            {
                // Each entry is normalized: "%5c/" becomes "/", then the first matching dav or
                // dav2 prefix is cut off, compared case-insensitively, so "DAV%2fFinance/a.docx"
                // becomes "Finance/a.docx".
                child.Info.FullName = child.Info.FullName.Replace("%5c/", "/");
                var childFullName = child.Info.FullName.ToLowerInvariant();
                var davPaths = new string[] { "dav%2f", "dav2%2f", "dav%5c", "dav2%5c", "dav/", "dav2/", "dav\\", "dav2\\" };
                foreach(var davPath in davPaths)
                    if (childFullName.StartsWith(davPath))
                    {
                        child.Info.FullName = child.Info.FullName.Remove(0, davPath.Length);
                        break;
                    }
            }

            var serverConfig = GetServerConfig();

            foreach (var file in children.Where(c => c.Type == ItemType.File))
            {
                // A file failing a type rule is renamed, so "run.exe" is shown as "[blocked file
                // type][run.exe].txt".
                if (!Utils.IsFileTypeAllowed(serverConfig, file) || Utils.IsFileTypeBlocked(serverConfig, file))
                {
                    file.Info.Name = "[blocked file type][" + file.Info.Name + "].txt";
                }

                // The size check reads the cached field, which GetServerConfig above has filled; a
                // file failing both checks gets the size marker wrapped around the type marker.
                if (Utils.IsFileBlockedBySizeLimits(_serverConfig, file) && !file.Info.Name.StartsWith("[exceeeded max"))
                {
                    file.Info.Name = "[exceeded max download size][" + file.Info.Name + "].txt";
                }
            }

            return children;
        }

        public void OpenViewer(FileSystemInfoEx file)
        {
            EnsureSessionIsActive();

            var command = new OpenFileInViewerCommand(_server, file);
            command.Execute();
        }

        public void SaveCopy(FileSystemInfoEx file, string destination)
        {
            EnsureSessionIsActive();

            _server.FileSaveCopy(file.FullName, destination);
        }

        public void ShareInternally(string shareName, string filePath, string root)
        {
            EnsureSessionIsActive();

            var shareConfig = GetShareConfig(shareName);

            MwdServerConfig2 sc = GetServerConfig();

            // This writes into the cached configuration object, so later readers of
            // GetServerConfig also see this share's web-client setting.
            sc.WebClientEnabled = shareConfig.WebClientEnabled;

            var command = new ShareAppMessageCommand(new ApplicationController(null), _server, filePath, "*", root, sc, shareWithInternalUser: false, isDriveConnected: false);
            command.Execute();
        }

        public void CreateOfficeFile(string folderPath, string extension)
        {
            EnsureSessionIsActive();

            _server.FileCreateOfficeFile(folderPath, extension);
        }

        void EnsureSessionIsActive()
        {
            // Every public server call except GetServerConfig and GetShareConfig passes through
            // this check first.
            if (_server.SessionId == null)
            {
                throw new UnauthorizedAccessException("Please login to view files.");
            }
        }

        public void Logout()
        {
            // Clearing the session id makes later calls fail the session check; the cached
            // configuration is kept.
            _server.SessionId = null;
        }

        public string GetViewerSupportedExtensions()
        {
            EnsureSessionIsActive();
            return _server.GetViewerSupportedFileTypes();
        }
    }
}
