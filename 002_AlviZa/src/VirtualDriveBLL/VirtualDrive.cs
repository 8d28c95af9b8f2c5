using callback.CBFSConnect;
using SoldaTo.Client.Windows.Desktop.ElleVio.Utilities;
using AlviZa.IOServiceBLL;
using AlviZa.IOServiceBLL.Types;
using AlviZa.LogServiceBLL;
using AlviZa.RemoteFileSystemServiceBLL;
using AlviZa.SoldaToServerBLL;
using AlviZa.UtilityServiceBLL;
using AlviZa.VirtualDriveBLL.DriveConstants;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks;

namespace AlviZa.VirtualDriveBLL
{
    /// <summary>
    /// One share mounted as a drive: the CBFS driver object, the callback controller that turns its
    /// events into server calls, and the services behind it.
    /// </summary>
    public class VirtualDrive
    {
        /// <summary>Adding and removing the mounting point pass the same flags.</summary>
        private const int MountingPointFlags = 0x40001;

        private readonly SoldaToServerService _soldaToServerService;
        private readonly VirtualDriveConfiguration _virtualDriveConfiguration;
        private readonly IOServiceConfiguration _ioServiceConfiguration;
        private readonly VirtualDriveEvents _virtualDriveEvents;
        private readonly ILogService _logService;

        public VirtualDriveMountingPoint VirtualDriveMountingPoint { get; private set; }

        /// <summary>The driver object of the mounted drive; null until MountVirtualDrive.</summary>
        public CBFS Cbfs { get; private set; }

        public VirtualDriveCallbackController Controller { get; private set; }

        public VirtualDrive(SoldaToServerService soldaToServerService, VirtualDriveConfiguration virtualDriveConfiguration,
            IOServiceConfiguration ioServiceConfiguration, VirtualDriveEvents virtualDriveEvents, ILogService logService)
        {
            _soldaToServerService = soldaToServerService;
            _virtualDriveConfiguration = virtualDriveConfiguration;
            _ioServiceConfiguration = ioServiceConfiguration;
            _virtualDriveEvents = virtualDriveEvents;
            _logService = logService;
        }

        /// <summary>Creates the driver object and its controller, then mounts the drive at the point.</summary>
        public void MountVirtualDrive(VirtualDriveMountingPoint virtualDriveMountingPoint)
        {
            VirtualDriveMountingPoint = virtualDriveMountingPoint;
            _virtualDriveConfiguration.DriveLetter = virtualDriveMountingPoint.DriveLetter;
            _virtualDriveConfiguration.ShareName = virtualDriveMountingPoint.ShareName;

            Cbfs = new CBFS { RuntimeLicense = MwdConstants.RuntimeLicense, Tag = 1 };
            Controller = new VirtualDriveCallbackController(
                Cbfs,
                new RemoteFileSystemService(_soldaToServerService.Api, virtualDriveMountingPoint.ServerSharePath),
                new IOService(_ioServiceConfiguration),
                _logService,
                new UtilityService(),
                _virtualDriveConfiguration,
                _virtualDriveEvents);

            // Initialize must precede CreateStorage; the media is mounted before the point is added.
            Cbfs.Initialize(VirtualDriveConstants.mGuid);
            Cbfs.CreateStorage();
            Cbfs.MountMedia(0);
            Cbfs.AddMountingPoint(virtualDriveMountingPoint.Point, MountingPointFlags, 0);
        }

        /// <summary>Removes the mounting point, unmounts, stops the drive's services and frees the storage.</summary>
        public void UnmountVirtualDrive()
        {
            Cbfs.RemoveMountingPoint(0, VirtualDriveMountingPoint.Point, MountingPointFlags, 0);
            Cbfs.UnmountMedia(true);
            Controller.StopServices();
            Cbfs.DeleteStorage();
        }
    }
}
