/*
 * Exposes the server's DeleteFile call as an Action<string> bound to one SoldaToServer. The
 * server's bool reply is turned into an exception when it is false.
 */
using AlviZa.Common;
using AlviZa.HttpClientBLL.RequestTypes;
using System;
using System.Collections.Specialized;
using System.Web;

namespace AlviZa.SoldaToServerBLL
{
    public class DeleteFileApi
    {
        SoldaToServer _raltezaServer;

        Action<string> _deleteFileDelegate;
        public Action<string> DeleteFileDelegate
        {
            get
            {
                return _deleteFileDelegate;
            }
        }

        public DeleteFileApi(SoldaToServer raltezaServer)
        {
            _raltezaServer = raltezaServer;
            // The lambda captures this instance, so each call uses the SessionId the server holds
            // at call time.
            _deleteFileDelegate = (path) =>
            {
                DeleteFile(path);
            };
        }

        void DeleteFile(string path)
        {
            NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
            nvc["sessionId"] = _raltezaServer.SessionId;
            nvc["path"] = path;

            string requestUri = nvc.ToUtf8String();
            Request request = Request.CreateRequest("v1", "file", "DeleteFile", requestUri, null, null, null);
            // A false reply from the server becomes an InvalidOperationException naming the path.
            // Callers get no return value, only success or a throw.
            if (!_raltezaServer.Client.Get<bool>(request))
                throw new InvalidOperationException("Unable to delete file: " + path);
        }

        public static DeleteFileApi Create(SoldaToServer raltezaServer)
        {
            return new DeleteFileApi(raltezaServer);
        }
    }
}
