/*
 * The server connection: InitializeService takes the server's address and a cookie container, and
 * Server exposes its configuration calls.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL.ServerConfigurationBLL;
using System.Net;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL {
    public interface IRaltezaServerService {
        IServerConfiguration Server { get; }
        void InitializeService(string serverUrl, CookieContainer cookieContainer);
    }
}
