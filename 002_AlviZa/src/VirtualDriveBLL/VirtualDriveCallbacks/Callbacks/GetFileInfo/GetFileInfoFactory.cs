using callback.CBFSConnect;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService;
using System;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks.GetFileInfo
{
    /// <summary>
    /// Chooses the filter from configuration: DLP mode and an allowed-shares list both take the
    /// default filter with the DLP one, and the default filter alone applies otherwise.
    /// </summary>
    public class GetFileInfoFactory
    {
        public static Action<object, CBFSGetFileInfoEventArgs> Create(VirtualDriveConfiguration virtualDriveConfiguration, VirtualDriveService virtualDriveService)
        {
            if (virtualDriveConfiguration.DlpNamespaceExtensionEnabled)
            {
                return new GetFileInfoCallback(virtualDriveConfiguration, virtualDriveService, new GetFileInfoDefaultAndDlpCombined(virtualDriveConfiguration, virtualDriveService)).CBGetFileInfo;
            }

            if (virtualDriveConfiguration.AllowedSharesList == null)
            {
                return new GetFileInfoCallback(virtualDriveConfiguration, virtualDriveService, new GetFileInfoDefault(virtualDriveConfiguration, virtualDriveService)).CBGetFileInfo;
            }
            // With an allowed-shares list and DLP mode off, both filters must accept the name.
            return new GetFileInfoCallback(virtualDriveConfiguration, virtualDriveService, new GetFileInfoDefaultAndDlpCombined(virtualDriveConfiguration, virtualDriveService)).CBGetFileInfo;
        }
    }
}
