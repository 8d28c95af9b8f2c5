/*
 * Exposes the server's MoveFile2 call as an Action<string, string> named ModeFileDelegate, bound
 * to one SoldaToServer. The move counts as done only if the server returns info for an existing
 * item; otherwise an exception is thrown.
 */
using AlviZa.Common;
using AlviZa.HttpClientBLL.RequestTypes;
using AlviZa.VirtualDriveBLL.Types;
using System;
using System.Collections.Specialized;
using System.Web;

namespace AlviZa.SoldaToServerBLL
{
    public class MoveFileApi
    {
        SoldaToServer _raltezaServer;

        Action<string, string> _moveFileDelegate;
        public Action<string, string> ModeFileDelegate
        {
            get
            {
                return _moveFileDelegate;
            }
        }

        public MoveFileApi(SoldaToServer raltezaServer)
        {
            _raltezaServer = raltezaServer;
            _moveFileDelegate = (oldPath, newPath) =>
            {
                MoveFile(oldPath, newPath);
            };
        }

        void MoveFile(string oldPath, string newPath)
        {
            NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
            nvc["sessionId"] = _raltezaServer.SessionId;
            nvc["sourcePath"] = oldPath;
            nvc["destPath"] = newPath;
            string requestUri = nvc.ToUtf8String();
            // MoveFile2 replies with a VirtualFileSystemInfo rather than a bool. That reply is
            // used below to confirm the move.
            Request request = Request.CreateRequest("v1", "file", "MoveFile2", requestUri, null, null, null);
            VirtualFileSystemInfo resp2static = _raltezaServer.Client.Get<VirtualFileSystemInfo>(request);
            // Both a null reply and one with Exists false are treated as failure. The message
            // names both paths.
            if (resp2static == null || !resp2static.Exists)
                throw new InvalidOperationException("Unable to move " + oldPath + " to: " + newPath);
        }

        public static MoveFileApi Create(SoldaToServer raltezaServer)
        {
            return new MoveFileApi(raltezaServer);
        }
    }
}
