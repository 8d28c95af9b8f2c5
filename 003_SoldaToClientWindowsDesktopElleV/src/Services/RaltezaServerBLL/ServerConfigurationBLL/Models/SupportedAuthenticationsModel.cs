/*
 * GetSupportedAuthsTask fills this from the server's JSON answer. A field the answer leaves out
 * stays false.
 */
namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL.ServerConfigurationBLL.Models {
    /// <summary>
    /// The login methods the server offers.
    /// </summary>
    public class SupportedAuthenticationsModel {
        public bool ADFSEnabled { get; set; }
        public bool ADFSRequired { get; set; }
        public bool SAMLEnabled { get; set; }
        public bool SAMLRequired { get; set; }
        public bool UseCustomLoginProvider { get; set; }
    }
}
