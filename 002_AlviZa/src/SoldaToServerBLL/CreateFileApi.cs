/*
 * Wraps the server's CreateFile2 call in a Func<string, VirtualFileSystemInfo> bound to one
 * SoldaToServer. The delegate sends the current session id and the path, and returns whatever
 * VirtualFileSystemInfo the client reads back.
 */
using AlviZa.Common;
using AlviZa.HttpClientBLL.RequestTypes;
using AlviZa.VirtualDriveBLL.Types;
using System;
using System.Collections.Specialized;
using System.Web;

namespace AlviZa.SoldaToServerBLL
{
    public class CreateFileApi
    {
        SoldaToServer _raltezaServer;

        Func<string, VirtualFileSystemInfo> _createFileDelegate;
        public Func<string, VirtualFileSystemInfo> CreateFileDelegate
        {
            get
            {
                return _createFileDelegate;
            }
        }

        /// <summary>
        /// Private, so instances come only from Create. The lambda captures this object, so the
        /// delegate keeps using this server's session id and client.
        /// </summary>
        CreateFileApi(SoldaToServer raltezaServer)
        {
            _raltezaServer = raltezaServer;
            _createFileDelegate = (path) =>
            {
                return CreateFile(path);
            };
        }
        
        VirtualFileSystemInfo CreateFile(string path)
        {
            // ParseQueryString(string.Empty) gives an empty, writable collection. Its two keys are
            // turned into the request URI by ToUtf8String.
            NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
            nvc["sessionId"] = _raltezaServer.SessionId;
            nvc["path"] = path;

            string requestUri = nvc.ToUtf8String();
            Request request = Request.CreateRequest("v1", "file", "CreateFile2", requestUri, null, null, null);
            return _raltezaServer.Client.Get<VirtualFileSystemInfo>(request);
        }

        public static CreateFileApi Create(SoldaToServer raltezaServer)
        {
            return new CreateFileApi(raltezaServer);
        }
    }
}
