namespace SoldaTo.Client.Windows.Desktop.BLL
{
    /// <summary>
    /// The sign-in modes the server offers. In the client's BLL namespace, where its users look for
    /// it; kept in AlviZa because the server call that answers it lives here.
    /// </summary>
    public class SupportedAuths
    {
        public bool ADFSEnabled { get; set; }
        public bool ADFSRequired { get; set; }
        public bool SAMLEnabled { get; set; }
        public bool SAMLRequired { get; set; }
        public bool UseCustomLoginProvider { get; set; }
    }
}
