namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL.ServerConfigurationBLL.Models {
    /// <summary>
    /// How users log in to the server, and how many drive letters the client may use.
    /// </summary>
    public class LoginConfigurationModel {
        public bool ADFSEnabled { get; set; }
        public bool ADFSRequired { get; set; }
        public bool SAMLEnabled { get; set; }
        public bool SAMLRequired { get; set; }
        public bool UseCustomLoginProvider { get; set; }
        public bool EmailRequired { get; set; }
        public bool SupportsMultipleDriveLetters { get; set; }
    }
}
