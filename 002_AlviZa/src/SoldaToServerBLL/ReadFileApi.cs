/*
 * Reads a byte range of a remote file through a Func<string, long, long, TimeSpan, byte[]>.
 * Whether ReadFile2 or ReadFile is used is decided once, in the constructor, from the server
 * version. Both requests send the current session id, path, start index and count. The caller's
 * timeout is passed per request.
 */
using AlviZa.Common;
using AlviZa.HttpClientBLL.RequestTypes;
using System;
using System.Collections.Specialized;
using System.Web;

namespace AlviZa.SoldaToServerBLL
{
    public class ReadFileApi
    {
        SoldaToServer _raltezaServer;

        Func<string, long, long, TimeSpan, Byte[]> _readFileDelegate;
        public Func<string, long, long, TimeSpan, byte[]> ReadFileDelegate
        {
            get
            {
                return _readFileDelegate;
            }
        }

        public ReadFileApi(SoldaToServer raltezaServer)
        {
            _raltezaServer = raltezaServer;
            // The version check runs only here. The chosen lambda is fixed for this object's
            // lifetime.
            if (ServerSupportsNewLockAPI(_raltezaServer.ServerVersion))
            {
                _readFileDelegate = (path, position, bytesToRead, timeout) =>
                {
                    return ReadFileWithLockSupport(path, position, bytesToRead, timeout);
                };
            }
            else
            {
                _readFileDelegate = (path, position, bytesToRead, timeout) =>
                {
                    return ReadFileNoLockSupport(path, position, bytesToRead, timeout);
                };
            }
        }

        /// <summary>
        /// Used for servers that pass ServerSupportsNewLockAPI. It always sends lockFile "False",
        /// so reading does not ask the server to lock the file.
        /// </summary>
        Byte[] ReadFileWithLockSupport(string path, long position, long bytesToRead, TimeSpan timeout)
        {
            NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
            nvc["sessionId"] = _raltezaServer.SessionId;
            nvc["path"] = path;
            nvc["startIndex"] = position.ToString();
            nvc["count"] = bytesToRead.ToString();
            nvc["lockFile"] = "False";
            string requestUri = nvc.ToUtf8String();
            // The timeout fills the slot that other calls leave null, so each read can have its
            // own limit.
            Request request = Request.CreateRequest("v1", "file", "ReadFile2", requestUri, timeout, null, null);
            return _raltezaServer.Client.Get<byte[]>(request);
        }

        /// <summary>
        /// Used for older servers. It calls ReadFile, which takes no lockFile key.
        /// </summary>
        Byte[] ReadFileNoLockSupport(string path, long position, long bytesToRead, TimeSpan timeout)
        {
            NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
            nvc["sessionId"] = _raltezaServer.SessionId;
            nvc["path"] = path;
            nvc["startIndex"] = position.ToString();
            nvc["count"] = bytesToRead.ToString();
            string requestUri = nvc.ToUtf8String();
            Request request = Request.CreateRequest("v1", "file", "ReadFile", requestUri, timeout, null, null);
            return _raltezaServer.Client.Get<byte[]>(request);
        }

        bool ServerSupportsNewLockAPI(Version serverVersion)
        {
            bool newLockAPI = false;
            if (serverVersion.Major > 5)
            {
                newLockAPI = true;
            }
            else if (serverVersion.Major < 5)
            {
                newLockAPI = false;
            }
            else if (serverVersion.Major == 5)
            {
                if (serverVersion.Minor > 3)
                {
                    newLockAPI = true;
                }
                else if (serverVersion.Minor < 2)
                {
                    newLockAPI = false;
                }
                else if (serverVersion.Minor == 2)
                {
                    newLockAPI = serverVersion.Build >= 18;
                }
                else if (serverVersion.Minor == 3)
                {
                    if (serverVersion.Build > 0)
                    {
                        newLockAPI = true;
                    }
                    else
                    {
                        // A Version written with only two parts, such as "5.3", has Build and
                        // Revision of -1. It therefore ends up false here, as "5.2" does above.
                        newLockAPI = serverVersion.Revision >= 36;
                    }
                }
            }
            return newLockAPI;
        }

        public static ReadFileApi Create(SoldaToServer raltezaServer)
        {
            return new ReadFileApi(raltezaServer);
        }
    }
}
