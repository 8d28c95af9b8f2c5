/*
 * Wraps the server's file CopyFile request as a delegate. CopyFileDelegate, bound in the
 * constructor, sends the session id and both paths as a query string, and it throws
 * InvalidOperationException when the server answers false.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using AlviZa.Common;
using AlviZa.HttpClientBLL.RequestTypes;

namespace AlviZa.SoldaToServerBLL
{
    /// <summary>
    /// Copies a file on the server, as the backup made before a direct upload replaces it.
    /// </summary>
    public class CopyFileApi
    {
        SoldaToServer _raltezaServer;

        public Action<string, string> CopyFileDelegate { get; }

        private CopyFileApi(SoldaToServer raltezaServer)
        {
            _raltezaServer = raltezaServer;
            // It is bound once, so callers can hold the copy as a plain Action.
            CopyFileDelegate = CopyFile;
        }

        void CopyFile(string sourcePath, string destPath)
        {
            NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
            nvc["sessionId"] = _raltezaServer.SessionId;
            nvc["sourcePath"] = sourcePath;
            nvc["destPath"] = destPath;
            Request request = Request.CreateRequest("v1", "file", "CopyFile", nvc.ToUtf8String());
            if (!_raltezaServer.Client.Get<bool>(request))
                throw new InvalidOperationException("Unable to copy " + sourcePath + " to: " + destPath);
        }

        /// <summary>
        /// Instances come only from here, because the constructor is private.
        /// </summary>
        public static CopyFileApi Create(SoldaToServer raltezaServer)
        {
            return new CopyFileApi(raltezaServer);
        }
    }
}
