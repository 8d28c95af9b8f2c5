using AlviZa.Common;
using AlviZa.HttpClientBLL.RequestTypes;
using AlviZa.VirtualDriveBLL.Types;
using System;
using System.Collections.Specialized;
using System.Web;

namespace AlviZa.SoldaToServerBLL
{
    public class LockFileApi
    {
        SoldaToServer _raltezaServer;
        bool _LockFile;
        bool _LockFile4;

        public LockFileApi(SoldaToServer raltezaServer)
        {
            _raltezaServer = raltezaServer;
            _LockFile = _raltezaServer.ServerVersion >= new Version("5.3.0.0") || _raltezaServer.ServerVersion >= new Version("5.2.18.0");
            _LockFile4 = _raltezaServer.ServerVersion >= new Version("6.4.0.115");
        }
        
        public IsLocked2Info LockFile(string path, bool coEdit)
        {
            if (!_LockFile)
            {
                // Callers must allow for null here. It means no lock was attempted.
                return null;
            }
            NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
            nvc["sessionId"] = _raltezaServer.SessionId;
            nvc["path"] = path;
            if (_LockFile4)
            {
                // LockFile4 also receives a fixed owner and coEdit written as "True" or "False".
                nvc["owner"] = "MapperClient";
                string coEdit_lit = coEdit ? "True" : "False";
                nvc["coEdit"] = coEdit_lit;

                string requestUri = nvc.ToUtf8String();
                IsLocked2Info lockInfo = _raltezaServer.Client.Get<IsLocked2Info>(Request.CreateRequest("v1", "file", "LockFile4", requestUri, null, null, null));
                lockInfo.LastRefreshTimeUtc = DateTime.UtcNow;
                return lockInfo;
            }
            // If LockFile returns false, this object is returned with no flag set and no refresh
            // time.
            IsLocked2Info lockInfo2 = new IsLocked2Info();
            string requestUri2 = nvc.ToUtf8String();
            if (_raltezaServer.Client.Get<bool>(Request.CreateRequest("v1", "file", "LockFile", requestUri2, null, null, null)))
            {
                // The collection is rebuilt with only the session id and path before the IsLocked
                // query.
                nvc = HttpUtility.ParseQueryString(string.Empty);
                nvc["sessionId"] = _raltezaServer.SessionId;
                nvc["path"] = path;
                string requestUri3 = nvc.ToUtf8String();
                // After a successful LockFile, a true IsLocked reply marks the lock as another
                // session's. A false reply marks it as this session's.
                bool firstAttempt = _raltezaServer.Client.Get<bool>(Request.CreateRequest("v1", "file", "IsLocked", requestUri3, null, null, null));
                if (firstAttempt)
                {
                    lockInfo2.LockedByOtherSessionId = true;
                }
                else
                {
                    lockInfo2.LockedByMySessionId = true;
                }
                lockInfo2.LastRefreshTimeUtc = DateTime.UtcNow;
            }
            return lockInfo2;
        }

        public static LockFileApi Create(SoldaToServer raltezaServer)
        {
            return new LockFileApi(raltezaServer);
        }
    }
}
