/*
 * Reports the state of the CBFS driver and runs a full mount cycle through MountService. Mount
 * builds a new MountService and calls create storage, mount, add mounting point, remove mounting
 * point and unmount in that order, printing each step's message or an OK line to the console. No
 * step stops the sequence, because MountService returns failures as result objects instead of
 * throwing. UpdateDriverStatus asks the driver for its state and, if it is installed, for its
 * version, and builds one summary string.
 */
using callback.CBFSConnect;
using SoldaTo.Client.Windows.Desktop.ElleVio.Utilities;

namespace SoldaTo.Client.Windows.Desktop.BLL.CallBackFileSystemBLL
{
    public class CbfsService
    {
        private const string ApplicationGuid = "{3DF4EED5-7CEE-422B-8933-4A9AF145B60B}";
        private const int DriverModule = 2;

        /// <summary>
        /// Values 1 to 7 match the Windows service state codes; 0 is the not-installed state
        /// checked in UpdateDriverStatus.
        /// </summary>
        private const int StateNotInstalled = 0;
        private const int StateStopped = 1;
        private const int StateStartPending = 2;
        private const int StateStopPending = 3;
        private const int StateRunning = 4;
        private const int StateContinuePending = 5;
        private const int StatePausePending = 6;
        private const int StatePaused = 7;

        /// <summary>
        /// Used only for the status and version queries. It is never initialized or mounted, and it
        /// is separate from the connection that MountService creates.
        /// </summary>
        CBFS cbfs;
        public CbfsService() 
        {
            cbfs = new CBFS
            {
                RuntimeLicense = MwdConstants.RuntimeLicense,
            };
        }

        public void Mount(string mountingPoint)
        {
            MountService mountService = new MountService();
            var res = mountService.CreateStorage();
            // MountService sets Message only when it catches an exception, so an empty message
            // means the step succeeded.
            System.Console.WriteLine(string.IsNullOrEmpty(res.Message) ? "Create Storage - OK" : res.Message);
            res = mountService.Mount();
            System.Console.WriteLine(string.IsNullOrEmpty(res.Message) ? "Mount - OK" : res.Message);
            res = mountService.AddMountingPoint(mountingPoint);
            System.Console.WriteLine(string.IsNullOrEmpty(res.Message) ? "Add Mounting Point - OK" : res.Message);
            res = mountService.DeleteMountingPoint();
            System.Console.WriteLine(string.IsNullOrEmpty(res.Message) ? "Remove Mounting Point - OK" : res.Message);
            res = mountService.Unmount();
            System.Console.WriteLine(string.IsNullOrEmpty(res.Message) ? "Unmount - OK" : res.Message);
        }

        public string UpdateDriverStatus()
        {
            string status;
            int driverStatus = cbfs.GetDriverStatus(ApplicationGuid,
                DriverModule
            );
            // Turns the numeric state into text. A value outside 0 to 7 falls to the default
            // branch.
            switch (driverStatus)
            {
                case StateContinuePending:
                    status = "continue is pending";
                    break;
                case StatePausePending:
                    status = "pause is pending";
                    break;
                case StatePaused:
                    status = "is paused";
                    break;
                case StateRunning:
                    status = "is running";
                    break;
                case StateStartPending:
                    status = "is starting";
                    break;
                case StateStopPending:
                    status = "is stopping";
                    break;
                case StateStopped:
                    status = "is stopped";
                    break;
                case StateNotInstalled:
                    status = "not installed";
                    break;
                default:
                    status = "in undefined state";
                    break;
            }

            // installed
            if (driverStatus != StateNotInstalled)
            {
                long version = cbfs.GetModuleVersion(ApplicationGuid,
                    DriverModule
                );
                return string.Format("Driver Status: (ver {0}.{1}.{2}.{3}) installed, service {4}",
                    (version >> 48), ((version >> 32) & 0xFFFF), ((version >> 16) & 0xFFFF), (version & 0xFFFF), status);
            }
            else // not installed
            {
                return "Driver not installed";
            }
        }
    }
}
