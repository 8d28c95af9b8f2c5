/*
 * Exposes the server's SetLength call as an Action<string, long> bound to one SoldaToServer. A
 * false reply becomes an InvalidOperationException.
 */
using AlviZa.Common;
using AlviZa.HttpClientBLL.RequestTypes;
using System;
using System.Collections.Specialized;
using System.Web;

namespace AlviZa.SoldaToServerBLL
{
    public class SetFileSizeApi
    {
        SoldaToServer _raltezaServer;

        Action<string, long> _setFileSizeDelegate;
        public Action<string, long>  SetFileSizeDelegate
        {
            get
            {
                return _setFileSizeDelegate;
            }
        }

        /// <summary>
        /// Private, so instances come only from Create. The lambda captures this object and its
        /// server.
        /// </summary>
        SetFileSizeApi(SoldaToServer raltezaServer)
        {
            _raltezaServer = raltezaServer;
            _setFileSizeDelegate = (path, size) =>
            {
                SetFileSize(path, size);
            };
        }

        void SetFileSize(string path, long size)
        {
            NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
            nvc["sessionId"] = _raltezaServer.SessionId;
            nvc["path"] = path;
            // The new size is sent as its decimal string. The server's SetLength endpoint receives
            // it under the key length.
            nvc["length"] = size.ToString();

            string requestUri = nvc.ToUtf8String();
            Request request = Request.CreateRequest("v1", "file", "SetLength", requestUri, null, null, null);
            // The server's bool reply decides success. False throws with the path in the message.
            if (!_raltezaServer.Client.Get<bool>(request))
                throw new InvalidOperationException("Unable to set size for file: " + path);
        }

        public static SetFileSizeApi Create(SoldaToServer raltezaServer)
        {
            return new SetFileSizeApi(raltezaServer);
        }
    }
}
