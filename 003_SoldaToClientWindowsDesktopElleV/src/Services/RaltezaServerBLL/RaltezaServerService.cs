/*
 * Holds the server configuration for one server. It can be built empty and set up later with
 * InitializeService, or given a URL and cookie container at once; both routes go through Init.
 * Server is null until one of them has run, and each InitializeService call replaces the previous
 * configuration.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL.ServerConfigurationBLL;
using System.Net;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL {
    public class RaltezaServerService : IRaltezaServerService {
        private ServerConfigurationBLL.IServerConfiguration _serverConfiguration;

        public IServerConfiguration Server {
            get {
                return _serverConfiguration;
            }
        }

        public RaltezaServerService() {

        }

        public RaltezaServerService(string serverUrl, CookieContainer cookieContainer) {
            Init(serverUrl, cookieContainer);
        }

        public void InitializeService(string serverUrl, CookieContainer cookieContainer) {
            Init(serverUrl, cookieContainer);
        }

        private void Init(string serverUrl, CookieContainer cookieContainer) {
            _serverConfiguration = new ServerConfiguration(serverUrl, cookieContainer);
        }
    }
}
