using System;
using AlviZa.LogServiceBLL;
using AlviZa.MwdServerBLL;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;
using SoldaTo.Client.Windows.Desktop.Windows;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.AppMessages
{
    /// <summary>
    /// Shows the links of a file or folder (ShareLinkWindow): the web link, which is the item's
    /// public share link on the server (the one it has, or a new one), and the drive link, where the
    /// item is found in Explorer.
    /// </summary>
    public class ShareAppMessageCommand : IAppMessageCommand
    {
        private readonly ApplicationController _applicationController;
        private readonly MwdServer _mwdServer;
        private readonly string _filePath;
        private readonly string _root;
        private readonly MwdServerConfig2 _serverConfig;
        private readonly bool _shareWithInternalUser;
        private readonly bool _isDriveConnected;

        /// <param name="filePath">The item's path on the server.</param>
        /// <param name="shareWith">Who the link is for ("*": anyone who is given it); the server's public link takes no recipients.</param>
        /// <param name="root">Where the drive link starts: the namespace extension's folder, which the item's path follows; on a
        /// connected drive, the item's own path on that drive.</param>
        /// <param name="shareWithInternalUser">Only the drive link, for users who reach the share themselves.</param>
        public ShareAppMessageCommand(ApplicationController applicationController, MwdServer mwdServer, string filePath, string shareWith, string root,
            MwdServerConfig2 serverConfig, bool shareWithInternalUser, bool isDriveConnected)
        {
            _applicationController = applicationController;
            _mwdServer = mwdServer;
            _filePath = filePath;
            _root = root;
            _serverConfig = serverConfig;
            _shareWithInternalUser = shareWithInternalUser;
            _isDriveConnected = isDriveConnected;
        }

        public string DriveLink => _isDriveConnected ? _root : _root + _filePath.Replace('/', '\\');

        public void Execute()
        {
            string webLink;
            try
            {
                webLink = GetWebLink();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, nameof(ShareAppMessageCommand));
                _applicationController.ShowNotification(VirtualDriveEventArgs.Create("The share link could not be made: " + ex.Message, VirtualDriveEventType.Error));
                return;
            }
            ShowLinks(webLink, DriveLink);
        }

        /// <summary>
        /// The item's public link: the one the server has for it, else a new one that allows
        /// download only, without password, expiry or download limit. Empty when the share has no
        /// web client or the link is for internal users.
        /// </summary>
        public string GetWebLink()
        {
            if (_shareWithInternalUser || !_serverConfig.WebClientEnabled)
            {
                return string.Empty;
            }
            var settings = _mwdServer.FileGetPublicShareSettings(_filePath);
            if (settings != null && settings.IsShared && !string.IsNullOrEmpty(settings.Link))
            {
                return settings.Link;
            }
            return _mwdServer.FileShareFile(_filePath, false, true, false, string.Empty, 0, 0);
        }

        private static void ShowLinks(string webLink, string driveLink)
        {
            var window = new ShareLinkWindow { WebLink = webLink, DriveLink = driveLink };
            window.ShowDialog();
        }
    }
}
