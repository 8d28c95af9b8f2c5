/*
 * Ends a session. A popup notification is shown first, then the server logoff, the registry
 * clean-up and one unmount per virtual drive start in parallel, and Run awaits them all.
 * UnMountTask runs the blocking unmount on the thread pool and turns its failure into a logged
 * error box and a false result.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using AlviZa.VirtualDriveBLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogOff
{
    using VirtualDrive = AlviZa.VirtualDriveBLL.VirtualDrive; // 001's namespace BLL.VirtualDrive hides the class
    public class LogOffTask : BaseTask<System.Threading.Tasks.Task<bool>>
    {
        private IApplicationController _applicationController;
        private MwdServer _server;
        private List<VirtualDrive> _virtualDriveList;
        private bool _sessionIsExpired;

        public LogOffTask(MwdServer server, List<VirtualDrive> virtualDriveList, IApplicationController applicationController, bool sessionExpired)
        {
            _virtualDriveList = virtualDriveList;
            _applicationController = applicationController;
            _server = server;
            _sessionIsExpired = sessionExpired;
        }

        public override async System.Threading.Tasks.Task<bool> Run()
        {
            _applicationController?.ShowNotification(AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature
                .VirtualDriveEventArgs.Create(
                    "Closing CallaLix.Client.Windows.Desktop Connections...",
                    AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature.VirtualDriveEventType
                        .StandardError,
                    AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature
                        .VirtualDriveEventMessageWindowKind.Popup));

            // Both tasks start at once; an exception from the logoff or the clean-up would surface
            // from the await below, while unmount errors are caught inside UnMountTask.
            var tEndSessionList = new List<System.Threading.Tasks.Task<bool>>()
            {
                System.Threading.Tasks.Task.Run<bool>(() => _sessionIsExpired || _server == null || _server.LogOff()),
                System.Threading.Tasks.Task.Run<bool>(() =>
                {
                    new LogOffRegistryTask().Run();
                    return true;
                })
            };

            // A null list means only the logoff and clean-up are awaited.
            if (_virtualDriveList != null)
            {
                foreach (var v in _virtualDriveList)
                {
                    // Each unmount is already running once Run returns its task, so drives unmount
                    // concurrently.
                    ITask<System.Threading.Tasks.Task<bool>> task = new UnMountTask(v, v.VirtualDriveMountingPoint.DriveLetter);
                    tEndSessionList.Add(task.Run());
                }
            }

            // Ends when the logoff, the clean-up and every unmount have; true does not reflect
            // their individual results.
            await System.Threading.Tasks.Task.WhenAll(tEndSessionList.ToArray());
            return true;
        }
    }

    public class UnMountTask : BaseTask<System.Threading.Tasks.Task<bool>>
    {
        private VirtualDrive _virtualDrive;
        private string _driveLetter;

        public UnMountTask(VirtualDrive virtualDrive, string driveLetter)
        {
            _virtualDrive = virtualDrive;
            _driveLetter = driveLetter;
        }

        public async override System.Threading.Tasks.Task<bool> Run()
        {
            var unmountResult = true;

            try
            {
                // The unmount's exception is rethrown at the await and caught below.
                await System.Threading.Tasks.Task.Run(() => { _virtualDrive.UnmountVirtualDrive(); });
            }
            catch (Exception e)
            {
                AlviZa.LogServiceBLL.Log.LogException(e, "");
                MessageBox.Show($"{e.Message}", "Error", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                unmountResult = false;
            }

            return unmountResult;
        }
    }
}
