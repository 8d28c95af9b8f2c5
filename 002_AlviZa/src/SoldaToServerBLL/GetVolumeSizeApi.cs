/*
 * Asks the server's AdminUtils GetFreeSpace endpoint for the space of a volume and returns the
 * reply as a DiskSpace. It is exposed as a Func<string, DiskSpace> bound to one SoldaToServer.
 */
using AlviZa.Common;
using AlviZa.HttpClientBLL.RequestTypes;
using AlviZa.WindowsApi.Types;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;

namespace AlviZa.SoldaToServerBLL
{
    public class GetVolumeSizeApi
    {
        SoldaToServer _raltezaServer;

        Func<string, DiskSpace> _getVolumeSizeDelegate;
        public Func<string, DiskSpace> GetVolumeSizeDelegate
        {
            get
            {
                return _getVolumeSizeDelegate;
            }
        }

        /// <summary>
        /// Private, so instances come only from Create. The lambda captures this object and its
        /// server.
        /// </summary>
        GetVolumeSizeApi(SoldaToServer raltezaServer)
        {
            _raltezaServer = raltezaServer;
            _getVolumeSizeDelegate = (rootPath) =>
            {
                return GetVolumeSize(rootPath);
            };
        }

        DiskSpace GetVolumeSize(string rootPath)
        {
            NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
            nvc["sessionId"] = _raltezaServer.SessionId;
            // This endpoint takes the key rootPath rather than the path key used by the file
            // calls.
            nvc["rootPath"] = rootPath;

            string requestUri = nvc.ToUtf8String();
            // Requests a JSON reply. The dictionary goes in the header slot of CreateRequest.
            Dictionary<string, string> httpRequestHeaders = new Dictionary<string, string>
            {
                { "Accept", "application/json"},
            };
            Request request = Request.CreateRequest("v1", "AdminUtils", "GetFreeSpace", requestUri, null, httpRequestHeaders, null);
            // The DiskSpace is returned as the client produced it, with no checks or adjustments
            // here.
            return _raltezaServer.Client.Get<DiskSpace>(request);
        }

        public static GetVolumeSizeApi Create(SoldaToServer raltezaServer)
        {
            return new GetVolumeSizeApi(raltezaServer);
        }
    }
}
