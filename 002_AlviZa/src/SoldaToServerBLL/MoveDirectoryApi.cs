/*
 * Moves a folder on the server through a delegate. Create wraps a SoldaToServer, the constructor
 * binds MoveDirectoryDelegate to MoveDirectory, and each call sends the session id with the source
 * and destination paths as a GET request.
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
        /// The constructor is private, so instances come only from Create.
        /// </summary>
        MoveDirectoryApi(SoldaToServer raltezaServer)
        {
            _raltezaServer = raltezaServer;
            _moveDirectoryDelegate = (oldPath, newPath) =>
            {
                MoveDirectory(oldPath, newPath);
            };
        }

        /// <summary>
        /// A move the server refuses (a false reply) throws, as a failure of Client.Get does.
        /// </summary>
        void MoveDirectory(string oldPath, string newPath)
        {
            // Parsing an empty string gives an empty collection to fill with the query parameters.
            NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
            // The session id is read on each call, so a move uses the server's current session
            // rather than one captured at construction.
            nvc["sessionId"] = _raltezaServer.SessionId;
            nvc["sourcePath"] = oldPath;
            nvc["destPath"] = newPath;

            string requestUri = nvc.ToUtf8String();
            Request request = Request.CreateRequest("v1", "folder", "MoveDirectory", requestUri, null, null, null);
            if (!_raltezaServer.Client.Get<bool>(request))
                throw new InvalidOperationException("Unable to move " + oldPath + " to: " + newPath);
        }

        public static MoveDirectoryApi Create(SoldaToServer raltezaServer)
        {
            return new MoveDirectoryApi(raltezaServer);
        }
    }
}
