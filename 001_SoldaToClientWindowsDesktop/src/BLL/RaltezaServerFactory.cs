/*
 * Builds HTTP clients that send the SSO cookie container's cookies and a fixed user agent, first
 * raising the process-wide TLS settings when they still allow SSL 3 or TLS 1.0.
 */
using Newtonsoft.Json;
using System.Windows;

namespace SoldaTo.Client.Windows.Desktop.BLL
{
    public static class RaltezaServerFactory
    {
        /// <summary>
        /// Each read returns a new handler bound to the same SSO cookie container.
        /// </summary>
        private static AlviZa.HttpClientBLL.DebugHttpClientHandler HttpHandler
        {
            get
            {
                return new AlviZa.HttpClientBLL.DebugHttpClientHandler()
                {
                    CookieContainer = Views.CookieContainerSSO.AuthCookies,
                };
            }
        }

        public static System.Net.Http.HttpClient Create()
        {
            // Only replaced when an old protocol flag is set, so an existing TLS 1.2/1.3 choice
            // stays untouched.
            if (System.Net.ServicePointManager.SecurityProtocol.HasFlag(System.Net.SecurityProtocolType.Ssl3) || System.Net.ServicePointManager.SecurityProtocol.HasFlag(System.Net.SecurityProtocolType.Tls))
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls13 | System.Net.SecurityProtocolType.Tls12;
            }
            // Passing false leaves the handler alive when this client is disposed; with the
            // infinite timeout, requests wait until answered or cancelled.
            var httpClient = new System.Net.Http.HttpClient(AlviZa.HttpClientBLL.DebugHttpClientHandler.Instance(Views.CookieContainerSSO.AuthCookies), false)
            {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan
            };
            httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(ElleVio.Utilities.RaltezaConstants.UserAgentString);
            return httpClient;
        }
    }
}
