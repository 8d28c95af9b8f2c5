using System.Windows;

namespace SoldaTo.Client.Windows.Desktop.Windows
{
    /// <summary>
    /// The window for a device the server has not approved; LogInUserTask creates it and shows the
    /// device id in a message box instead.
    /// </summary>
    public class DeviceNotApprovedWindow : Window
    {
    }
}
