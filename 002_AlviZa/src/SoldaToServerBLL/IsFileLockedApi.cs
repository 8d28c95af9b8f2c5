/*
 * Reports a file's lock state as an IsLocked2Info, choosing between two server protocols by server
 * version. Newer servers answer IsLocked2 directly. Older ones need an IsLocked bool and, if that
 * is false, a GetFileInfo call to learn whether the file was opened directly.
 */
using AlviZa.Common;
using AlviZa.HttpClientBLL.RequestTypes;
using AlviZa.VirtualDriveBLL.Types;
using System;
using System.Collections.Specialized;
using System.Web;

namespace AlviZa.SoldaToServerBLL
{
    public class IsFileLockedApi
    {
        SoldaToServer _raltezaServer;
        bool _IsLocked2;

        public IsFileLockedApi(SoldaToServer raltezaServer)
        {
            _raltezaServer = raltezaServer;
            _IsLocked2 = _raltezaServer.ServerVersion >= new Version("6.4.0.115");
        }

        public IsLocked2Info IsFileLocked(string path)
        {
            NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
            nvc["sessionId"] = _raltezaServer.SessionId;
            nvc["path"] = path;
            string requestUri = nvc.ToUtf8String();
            if (_IsLocked2)
            {
                IsLocked2Info lockedInfo = _raltezaServer.Client.Get<IsLocked2Info>(Request.CreateRequest("v1", "file", "IsLocked2", requestUri, null, null, null));
                // Adds the local fetch time to the server's answer before returning it.
                lockedInfo.LastRefreshTimeUtc = DateTime.UtcNow;
                return lockedInfo;
            }
            // On older servers a true reply is reported only as LockedByOtherSessionId. No other
            // lock detail is available from this call.
            bool firstAttempt = _raltezaServer.Client.Get<bool>(Request.CreateRequest("v1", "file", "IsLocked", requestUri, null, null, null));
            if (firstAttempt)
            {
                return new IsLocked2Info
                {
                    LockedByOtherSessionId = true,
                    LastRefreshTimeUtc = DateTime.UtcNow,
                };
            }
            else
            {
                // Second request, made only when IsLocked was false. OpenedDirectly is true only
                // if the info exists and has the Office or PDF opened-directly flag. A null reply
                // gives false.
                VirtualFileSystemInfo vfsinfo = _raltezaServer.Client.Get<VirtualFileSystemInfo>(Request.CreateRequest("v1", "file", "GetFileInfo", requestUri, null, null, null));
                return new IsLocked2Info
                {
                    OpenedDirectly = vfsinfo != null && (vfsinfo.OfficeFileOpenedDirectly || vfsinfo.PdfFileOpenedDirectly),
                    LastRefreshTimeUtc = DateTime.UtcNow,
                };
            }
        }

        public static IsFileLockedApi Create(SoldaToServer raltezaServer)
        {
            return new IsFileLockedApi(raltezaServer);
        }
    }
}
