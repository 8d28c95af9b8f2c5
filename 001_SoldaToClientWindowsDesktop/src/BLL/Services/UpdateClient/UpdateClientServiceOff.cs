using SoldaTo.Client.Windows.Desktop.BLL.Services.UpdateClient.Models;
using SoldaTo.Client.Windows.Desktop.Services.UpdateClientService.BLL;
using SoldaTo.Client.Windows.Desktop.BLL.Services.UpdateClient.BLL;

namespace SoldaTo.Client.Windows.Desktop.BLL.Services.UpdateClient
{
    /// <summary>
    /// No-op implementation of IUpdateClientService, used where updates must not be started from
    /// the client.
    /// </summary>
    public class UpdateClientServiceOff : IUpdateClientService
    {
        /// <summary>
        /// Do nothing. We don't allow user update this application.
        /// </summary>
        public void UpdateClient()
        {
        }


    }
}
