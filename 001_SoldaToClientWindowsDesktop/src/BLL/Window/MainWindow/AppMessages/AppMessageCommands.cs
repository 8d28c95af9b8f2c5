using System;
using System.Collections.Generic;
using System.Linq;
using AlviZa.MwdServerBLL;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.AppMessages
{
    using VirtualDrive = AlviZa.VirtualDriveBLL.VirtualDrive; // 001's namespace BLL.VirtualDrive hides the class

    /// <summary>
    /// Turns a forwarded item into its command, over the session and the drives of the last login:
    /// the item's drive gives its path on the server (the drive's root on the server, then the
    /// path below the drive letter) and, for the desktop application, the drive's lock and process
    /// services.
    /// </summary>
    public class AppMessageCommands
    {
        private readonly ApplicationController _applicationController;
        private MwdServer _server;
        private MwdServerConfig2 _serverConfig;
        private List<VirtualDrive> _drives = new List<VirtualDrive>();

        public AppMessageCommands(ApplicationController applicationController)
        {
            _applicationController = applicationController;
        }

        public void LoggedIn(MwdServer server, MwdServerConfig2 serverConfig, List<VirtualDrive> drives)
        {
            _server = server;
            _serverConfig = serverConfig;
            _drives = drives;
        }

        public void LoggedOff()
        {
            _server = null;
            _drives = new List<VirtualDrive>();
        }

        public void BulkUpload(string clickedPath)
        {
            if (_server != null)
            {
                global::SoldaTo.Client.Windows.Desktop.BulkUploader.MainUploadWindow.Open(_server, _applicationController, _drives.Select(d => d.VirtualDriveMountingPoint), clickedPath);
            }
        }

        /// <summary>Null when nobody is logged in, the item is on none of the mounted drives, or the message asks for no command.</summary>
        public IAppMessageCommand Create(AppMessage message)
        {
            string path = message.Path;
            var drive = _server == null || path == null || path.Length < 2 || path[1] != ':' ? null
                : _drives.FirstOrDefault(d => char.ToUpperInvariant(d.VirtualDriveMountingPoint.DriveLetter[0]) == char.ToUpperInvariant(path[0]));
            if (drive == null)
            {
                return null;
            }
            string drivePath = path.Substring(2);
            string serverPath = (drive.VirtualDriveMountingPoint.ServerSharePath.Replace('\\', '/').Trim('/') + "/" + drivePath.Replace('\\', '/').Trim('/')).Trim('/');
            string extension = System.IO.Path.GetExtension(path);
            switch (message.Kind)
            {
                case AppMessageKind.OpenInViewer:
                    return new OpenFileInViewerCommand(_server, serverPath, extension, _server.FileGetFileInfo(serverPath)?.WopiEditUrl);
                case AppMessageKind.OpenInDesktopApp:
                    var services = drive.Controller.VirtualDriveService.Services;
                    // The application opens the file at its address on the server.
                    string webUrl = Settings.MwdApiBaseUrl(_server.MwdServerName) + "/" + string.Join("/", serverPath.Split('/').Select(Uri.EscapeDataString));
                    return new OpenFileInDesktopAppCommand(_server, webUrl, drivePath, extension, services.FileProcessService, services.FileLockService);
                case AppMessageKind.ShareLink:
                    return new ShareAppMessageCommand(_applicationController, _server, serverPath, "*", path, _serverConfig, shareWithInternalUser: false, isDriveConnected: true);
                default:
                    return null;
            }
        }
    }
}
