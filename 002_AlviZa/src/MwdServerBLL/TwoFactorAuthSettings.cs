namespace AlviZa.MwdServerBLL
{
    /// <summary>
    /// Duo two-factor settings the server hands to the client.
    /// </summary>
    public class TwoFactorAuthSettings
    {
        public bool Enabled { get; set; }
        public string IKey { get; set; }
        public string SKey { get; set; }
        public string AKey { get; set; }
        public string Host { get; set; }
    }
}
