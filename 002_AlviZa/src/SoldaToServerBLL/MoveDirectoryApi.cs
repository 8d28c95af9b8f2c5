/*
 * Exposes the server's folder MoveDirectory call as an Action<string, string> bound to one
 * SoldaToServer. It sends the current session id with the source and destination paths.
 */
using AlviZa.Common;
using AlviZa.HttpClientBLL.RequestTypes;
using System;
using System.Collections.Specialized;
using System.Web;

namespace AlviZa.SoldaToServerBLL
{
    public class MoveDirectoryApi
    {
        SoldaToServer _raltezaServer;

        Action<string, string> _moveDirectoryDelegate;
        public Action<string, string> MoveDirectoryDelegate
        {
            get
            {
                return _moveDirectoryDelegate;
            }
        }

        /// <summary>
        /// Private, so instances come only from Create. The lambda captures this object.
        /// </summary>
        MoveDirectoryApi(SoldaToServer raltezaServer)
        {
            _raltezaServer = raltezaServer;
            _moveDirectoryDelegate = (oldPath, newPath) =>
            {
                MoveDirectory(oldPath, newPath);
            };
        }

        void MoveDirectory(string oldPath, string newPath)
        {
            NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
            nvc["sessionId"] = _raltezaServer.SessionId;
            // This endpoint takes sourcePath and destPath rather than path.
            nvc["sourcePath"] = oldPath;
            nvc["destPath"] = newPath;

            string requestUri = nvc.ToUtf8String();
            Request request = Request.CreateRequest("v1", "folder", "MoveDirectory", requestUri, null, null, null);
            // The bool reply is read and then discarded. A false answer raises nothing here,
            // unlike MoveFileApi, which throws.
            _raltezaServer.Client.Get<bool>(request);
        }

        public static MoveDirectoryApi Create(SoldaToServer raltezaServer)
        {
            return new MoveDirectoryApi(raltezaServer);
        }
    }
}
