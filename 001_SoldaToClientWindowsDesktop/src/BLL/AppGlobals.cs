using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow;

namespace SoldaTo.Client.Windows.Desktop.BLL
{
    /// <summary>
    /// What the client says about itself: its version (sent with every login) and the path of its
    /// program file.
    /// </summary>
    public static class AppGlobals
    {
        public static string Version => MainWindowGlobals.MwdClientVersion;

        public static string ApplicationExePath => typeof(AppGlobals).Assembly.Location;
    }
}
