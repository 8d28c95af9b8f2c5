/*
 * Unmounts the virtual drive on a pool thread and returns true once the unmount returns. Any
 * exception is logged, shown in a message box and turned into false.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using AlviZa.LogServiceBLL;
using AlviZa.VirtualDriveBLL;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks
{
    using VirtualDrive = AlviZa.VirtualDriveBLL.VirtualDrive; // 001's namespace BLL.VirtualDrive hides the class
    public class UnmountTask : BaseTask<Task<bool>>
    {
        private VirtualDrive _virtualDrive { get; }

        public UnmountTask(VirtualDrive virtualDrive)
        {
            _virtualDrive = virtualDrive;
        }

        public override async Task<bool> Run()
        {
            try
            {
                // Running the unmount in Task.Run keeps the calling thread free. An exception
                // inside is rethrown at the await and handled by the catch.
                var result = await Task.Run(() =>
                {
                    _virtualDrive.UnmountVirtualDrive();
                    return true;
                });

                return result;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "");
                MessageBox.Show(string.Format($"{ex.Message}"), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }
    }
}
