namespace SoldaTo.Client.Windows.Desktop.BLL
{
    /// <summary>
    /// What the client says about itself: its version (sent with every login; the same value as
    /// MainWindowGlobals.MwdClientVersion, both from this assembly) and the path of its program
    /// file.
    /// </summary>
    public static class AppGlobals
    {
        public static string Version => typeof(AppGlobals).Assembly.GetName().Version.ToString();

        public static string ApplicationExePath => typeof(AppGlobals).Assembly.Location;
    }
}
