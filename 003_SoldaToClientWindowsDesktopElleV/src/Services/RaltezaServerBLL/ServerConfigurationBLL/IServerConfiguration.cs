/*
 * Reads the server's login configuration and returns it inside an OperationResult that carries
 * success, result and message.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL.ServerConfigurationBLL.Models;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL.ServerConfigurationBLL {
    public interface IServerConfiguration {
        OperationResult<LoginConfigurationModel> GetLoginConfigurationModel();
    }
}
