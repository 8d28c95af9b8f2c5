using AlviZa.MwdServerBLL;

namespace SoldaTo.Client.Windows.Desktop.BLL
{
    /// <summary>
    /// The settings as the BLL code names them: the saved user settings (Default) and the web API
    /// address of a server. Both under one name, because the callers use Settings.Default and
    /// Settings.MwdApiBaseUrl side by side.
    /// </summary>
    internal static class Settings
    {
        public static Properties.Settings Default => Properties.Settings.Default;

        /// <summary>
        /// The base of the server's web API, without a trailing slash: "https://files.example/"
        /// gives "https://files.example", a bare host name gets https.
        /// </summary>
        public static string MwdApiBaseUrl(string serverName) => MwdApi.BaseUrl(serverName);
    }
}
