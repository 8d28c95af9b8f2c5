/*
 * Base for server-facing classes. It turns the server name given at construction into a full URL
 * and stores it in _serverUrl for subclasses to use.
 */
using System;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL {
    public abstract class ServerServiceBase {
        protected string _serverUrl;

        public ServerServiceBase(string serverUrl) {
            _serverUrl = ProcessServerUrl(serverUrl);
        }

        private string ProcessServerUrl(string raltezaServerName) {
            const string SERVER_URL_FORMAT = "https://{ralteza-server-name}.soldato.example";
            string urlLowerCase = raltezaServerName.ToLower();
            string processedServerUrl = string.Empty;
            if (raltezaServerName.StartsWith("http://") || raltezaServerName.StartsWith("https://")) {
                processedServerUrl = urlLowerCase;
            }
            else {
                processedServerUrl = SERVER_URL_FORMAT.Replace("{ralteza-server-name}", raltezaServerName);
            }
            return processedServerUrl;
        }
    }
}
