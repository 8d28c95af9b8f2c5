/*
 * Exposes two server calls as delegates bound to one SoldaToServer: SetFileAttributes with an int
 * attribute mask, and SetFileDateTimeStamp with three optional times. Each call may skip the
 * request silently when its precondition fails. When a request is sent and the server answers
 * false, an InvalidOperationException is thrown.
 */
using AlviZa.Common;
using AlviZa.HttpClientBLL.RequestTypes;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Web;

namespace AlviZa.SoldaToServerBLL
{
    public class SetFileAttributesApi
    {
        SoldaToServer _raltezaServer;

        Action<string, int> _setFileAttributesDelegate;
        Action<string, DateTime?, DateTime?, DateTime?> _setFileDateTimeDelegate;
        public Action<string, int> SetFileAttributesDelegate
        {
            get
            {
                return _setFileAttributesDelegate;
            }
        }
        public Action<string, DateTime?, DateTime?, DateTime?> SetFileDateTimeDelegate
        {
            get
            {
                return _setFileDateTimeDelegate;
            }
        }

        public SetFileAttributesApi(SoldaToServer raltezaServer)
        {
            _raltezaServer = raltezaServer;
            _setFileAttributesDelegate = (path, attributes) =>
            {
                SetFileAttributes(path, attributes);
            };
            _setFileDateTimeDelegate = (path, creationTime, lastAccessTime, lastWriteTime) =>
            {
                SetFileDateTime(path, creationTime, lastAccessTime, lastWriteTime);
            };
        }

        void SetFileAttributes(string path, int attributes)
        {
            if (_raltezaServer.ServerVersion >= new Version("6.1.1.113") ||
                Enum.IsDefined(typeof(FileAttributes), attributes))
            {
                NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
                nvc["sessionId"] = _raltezaServer.SessionId;
                nvc["path"] = path;
                // Sent as the decimal form of the int.
                nvc["fileAttributes"] = attributes.ToString();

                string requestUri = nvc.ToUtf8String();
                Request request = Request.CreateRequest("v1", "file", "SetFileAttributes", requestUri, null, null, null);
                if (!_raltezaServer.Client.Get<bool>(request))
                    throw new InvalidOperationException("Unable to set attributes for file: " + path);
            }
        }

        void SetFileDateTime(string path, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime)
        {
            // All three times must have values. If any is null, nothing is sent and no error is
            // raised.
            if (creationTime.HasValue && lastAccessTime.HasValue && lastWriteTime.HasValue)
            {
                NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
                nvc["sessionId"] = _raltezaServer.SessionId;
                nvc["path"] = path;
                // The "o" format writes the value's Kind as it stands. A Utc value ends in Z, a
                // Local value carries an offset, and an Unspecified value has neither.
                nvc["creationTimeUtc"] = creationTime.Value.ToString("o", CultureInfo.InvariantCulture);
                nvc["lastAccessTimeUtc"] = lastAccessTime.Value.ToString("o", CultureInfo.InvariantCulture);
                nvc["lastWriteTimeUtc"] = lastWriteTime.Value.ToString("o", CultureInfo.InvariantCulture);

                string requestUri = nvc.ToUtf8String();
                Request request = Request.CreateRequest("v1", "file", "SetFileDateTimeStamp", requestUri, null, null, null);
                // A false reply from the server becomes an exception naming the path.
                if (!_raltezaServer.Client.Get<bool>(request))
                    throw new InvalidOperationException("Unable to set timestamp for file: " + path);
            }
        }

        public static SetFileAttributesApi Create(SoldaToServer raltezaServer)
        {
            return new SetFileAttributesApi(raltezaServer);
        }
    }
}
