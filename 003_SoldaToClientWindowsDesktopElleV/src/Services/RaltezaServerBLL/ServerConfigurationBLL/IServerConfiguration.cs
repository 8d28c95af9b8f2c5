using SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL.ServerConfigurationBLL.Models;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using System.Threading.Tasks;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL.ServerConfigurationBLL {
    public interface IServerConfiguration {
        Task<OperationResult<LoginConfigurationModel>> LoginConfigurationModelTask { get; }
        OperationResult<LoginConfigurationModel> GetLoginConfigurationModel();
    }
}
