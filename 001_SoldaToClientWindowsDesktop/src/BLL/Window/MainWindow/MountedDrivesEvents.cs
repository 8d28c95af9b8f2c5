using System;
using System.Configuration;
using AlviZa.SoldaToServerBLL.Events.Models;
using AlviZa.SoldaToServerBLL.Events.ServerEventsEventArgs;
using AlviZa.VirtualDriveBLL;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn;
using Settings = SoldaTo.Client.Windows.Desktop.Properties.Settings;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow
{
    /// <summary>
    /// What the mounted drives report, joined to the main window's handlers: the server gone or
    /// back (ServerIsNotAvailableGUIHandler), an expired session, a storage provider's request to
    /// sign in ("address\nitem", LoginGraphEdge), a slow folder listing
    /// (OperationIsTakingTooLongHandler) and the notices of the drives' event dispatchers; and the
    /// settings window's changes, applied to the mounted drives.
    /// </summary>
    public class MountedDrivesEvents
    {
        private readonly Action<VirtualDriveEventArgs> _showNotification;
        private readonly Func<string, string, OperationIsTakingTooLongResult> _operationIsTakingTooLong;
        private readonly Action<string> _operationIsDone;
        private MountSharesResult _mounted;

        public MountedDrivesEvents(VirtualDriveEvents virtualDriveEvents, Action serverIsNotAvailable, Action serverIsAvailable,
            Action sessionIsExpired, Action<string> providerIsUnauthorized, Action<VirtualDriveEventArgs> showNotification,
            Func<string, string, OperationIsTakingTooLongResult> operationIsTakingTooLong, Action<string> operationIsDone)
        {
            virtualDriveEvents.ServerIsNotAvailable += serverIsNotAvailable;
            virtualDriveEvents.ServerIsAvailable += serverIsAvailable;
            virtualDriveEvents.SessionIsExpired += _ => sessionIsExpired();
            virtualDriveEvents.ProviderIsUnauthorized += providerIsUnauthorized;
            _showNotification = showNotification;
            _operationIsTakingTooLong = operationIsTakingTooLong;
            _operationIsDone = operationIsDone;
        }

        /// <summary>After a login has mounted its drives.</summary>
        public void Mounted(MountSharesResult mounted)
        {
            _mounted = mounted;
            mounted.ServerService.VirtualDriveEventDispatched += OnVirtualDriveEvent;
            mounted.ServerService.SoldaToServerEvents.OperationIsTakingTooLong += OnOperationIsTakingTooLong;
            mounted.ServerService.SoldaToServerEvents.OperationIsDone += _operationIsDone;
            foreach (var drive in mounted.Drives)
            {
                drive.Controller.VirtualDriveEventDispatched += OnVirtualDriveEvent;
            }
        }

        public void LoggedOff()
        {
            _mounted = null;
        }

        /// <summary>
        /// SettingsWindow's callback: the changed settings (already in Settings.Default) reach the
        /// mounted drives at once; the others take them at the next login.
        /// </summary>
        public void SettingsChanged(SettingsPropertyCollection changed)
        {
            if (_mounted == null)
            {
                return;
            }
            var settings = Settings.Default;
            foreach (SettingsProperty property in changed)
            {
                foreach (var drive in _mounted.Drives)
                {
                    var controller = drive.Controller;
                    switch (property.Name)
                    {
                        case "CacheRefreshInterval": controller.SetCacheDirectoryRefreshInterval(settings.CacheRefreshInterval); break;
                        case "FileCacheTimeout": controller.SetCacheFileRefreshInterval(settings.FileCacheTimeout); break;
                        case "DownloadThreadCount": controller.SetDownloadThreadCount(settings.DownloadThreadCount); break;
                        case "DownloadChunkSize": controller.SetDownloadChunkSize(settings.DownloadChunkSize); break;
                        case "UploadBufferSize": controller.SetUploadChunkSize(settings.UploadBufferSize); break;
                    }
                }
                // The server calls' own settings, which the drives' controllers do not hold.
                var configuration = _mounted.ServerConfiguration;
                switch (property.Name)
                {
                    case "OperationTimeout": configuration.OperationTimeout = settings.OperationTimeout; break;
                    case "OptimizeForPerformance": configuration.OptimizeForPerformance = settings.OptimizeForPerformance; break;
                    case "IncludeOwaspHeaders": configuration.IncludeOwaspHeaders = settings.IncludeOwaspHeaders; break;
                }
            }
        }

        private void OnVirtualDriveEvent(object sender, VirtualDriveEventArgs e)
        {
            _showNotification(e);
        }

        private OperationIsTakingTooLongResult OnOperationIsTakingTooLong(OperationIsTakingTooLongEventArgs e)
        {
            return _operationIsTakingTooLong(e.DirectoryPath, e.Message);
        }
    }
}
