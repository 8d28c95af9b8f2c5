using System.Collections.Specialized;
using System.Web;
using AlviZa.Common;
using AlviZa.HttpClientBLL.RequestTypes;

namespace AlviZa.SoldaToServerBLL
{
    /// <summary>
    /// The server's admin utilities: writing a line to the server's admin log (blocked files).
    /// </summary>
    public class AdminUtilsApi
    {
        SoldaToServer _raltezaServer;

        public AdminUtilsApi(SoldaToServer raltezaServer)
        {
            _raltezaServer = raltezaServer;
        }

        public string AdminLog(string message)
        {
            NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
            nvc["sessionId"] = _raltezaServer.SessionId;
            nvc["message"] = message;
            return _raltezaServer.Client.Get<string>(Request.CreateRequest("v1", "AdminUtils", "AdminLog", nvc.ToUtf8String()));
        }
    }
}
