using AlviZa.Common;
using AlviZa.HttpClientBLL.RequestTypes;
using System;
using System.Collections.Specialized;
using System.Web;

namespace AlviZa.SoldaToServerBLL
{
    public class UnlockFileApi
    {
        SoldaToServer _raltezaServer;

        Action<string> _unlockFileDelegate;
        public Action<string> UnlockFileDelegate
        {
            get
            {
                return _unlockFileDelegate;
            }
        }

        public UnlockFileApi(SoldaToServer raltezaServer)
        {
            _raltezaServer = raltezaServer;
            _unlockFileDelegate = (path) =>
            {
                UnlockFile(path);
            };
        }

        void UnlockFile(string path)
        {
            // With an expired session no request is made. The call returns quietly, so closing a
            // file never fails because of the session.
            if (_raltezaServer.Client.IsSessionExpired)
                return;

            NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
            nvc["sessionId"] = _raltezaServer.SessionId;
            nvc["path"] = path;
            // Must match the owner that LockFile4 sends, or the server may not release the lock.
            nvc["owner"] = "MapperClient";
            string requestUri = nvc.ToUtf8String();
            Request request = Request.CreateRequest("v1", "file", "UnlockFile2", requestUri, null, null, null);
            _raltezaServer.Client.Get<bool>(request);
            // do not throw exception if unlock returns false. We do not want files stuck open in user's application after they are unmounted
            // the file should be closed, synchronized, and unlocked
        }

        public static UnlockFileApi Create(SoldaToServer raltezaServer)
        {
            return new UnlockFileApi(raltezaServer);
        }
    }
}
