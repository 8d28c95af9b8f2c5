using SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL.ServerConfigurationBLL.Models;

namespace SoldaTo.Client.Windows.Desktop.BLL
{
    /// <summary>
    /// The sign-in modes the server offers (ElleVio's SupportedAuthenticationsModel) under the name
    /// the client's BLL code uses. Kept in AlviZa because the server call that answers it lives here.
    /// </summary>
    public class SupportedAuths : SupportedAuthenticationsModel
    {
    }
}
