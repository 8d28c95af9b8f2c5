using System;
using System.Net;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Web {
    /// <summary>
    /// A WebClient whose requests time out after Timeout milliseconds.
    /// </summary>
    public class RaltezaWebClient : WebClient {
        public int Timeout { get; set; } = 100000;

        protected override WebRequest GetWebRequest(Uri address) {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = Timeout;
            return request;
        }
    }
}
