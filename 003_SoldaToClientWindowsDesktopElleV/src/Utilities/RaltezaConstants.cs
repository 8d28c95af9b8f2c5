namespace SoldaTo.Client.Windows.Desktop.ElleVio.Utilities {
    public static class RaltezaConstants {
        public static readonly char[] BackSlash = { '\\' };
        public const string BackSlashString = "\\";
        /// <summary>
        /// User-Agent header of the client's requests to the server.
        /// </summary>
        public const string UserAgentString = "SoldaTo-Client-Windows";
    }
}
