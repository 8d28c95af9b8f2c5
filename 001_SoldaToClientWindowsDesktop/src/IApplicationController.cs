using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;

namespace SoldaTo.Client.Windows.Desktop
{
    /// <summary>
    /// What the tasks and windows ask of the running application: a notice shown to the user.
    /// </summary>
    public interface IApplicationController
    {
        void ShowNotification(VirtualDriveEventArgs e);
    }
}
