using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.AppMessages
{
    /// <summary>
    /// The running application as a command sees it: notices go to the main window's tray balloon.
    /// Explorer's namespace extension runs the commands without the main window (null), and there a
    /// notice is a message box.
    /// </summary>
    public class ApplicationController : IApplicationController
    {
        private readonly IApplicationController _mainWindow;

        public ApplicationController(IApplicationController mainWindow)
        {
            _mainWindow = mainWindow;
        }

        public void ShowNotification(VirtualDriveEventArgs e)
        {
            if (_mainWindow != null)
            {
                _mainWindow.ShowNotification(e);
                return;
            }
            System.Windows.Forms.MessageBox.Show(e.Message, "SoldaTo", System.Windows.Forms.MessageBoxButtons.OK,
                e.Type == VirtualDriveEventType.Information ? System.Windows.Forms.MessageBoxIcon.Information : System.Windows.Forms.MessageBoxIcon.Warning);
        }
    }
}
