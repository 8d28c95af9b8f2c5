namespace SoldaTo.Client.Windows.Desktop.BLL.VirtualDrive.EventArguments
{
    /// <summary>
    /// The icon of a message shown to the user (VirtualDriveActionEventArgs).
    /// </summary>
    public enum MessageIcon
    {
        None,
        Information,
        Warning,
        Error
    }
}
