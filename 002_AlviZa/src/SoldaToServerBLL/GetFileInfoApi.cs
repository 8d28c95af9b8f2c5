/*
 * Fetches a single item's VirtualFileSystemInfo from the server through GetFileInfo, asking for
 * JSON. It then adjusts the result the same way the folder lookup does: a time stamp, a Directory
 * or Archive bit, and sharing and storage bits for paths containing '/'. A null reply passes
 * through untouched.
 */
using AlviZa.Common;
using AlviZa.HttpClientBLL.RequestTypes;
using AlviZa.VirtualDriveBLL.Types;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Web;

namespace AlviZa.SoldaToServerBLL
{
    public class GetFileInfoApi
    {
        SoldaToServer _raltezaServer;
        Func<string, VirtualFileSystemInfo> _getFileInfoDelegate;

        public Func<string, VirtualFileSystemInfo> GetFileInfoDelegate
        {
            get
            {
                return _getFileInfoDelegate;
            }
        }

        public GetFileInfoApi(SoldaToServer raltezaServer)
        {
            _raltezaServer = raltezaServer;
            _getFileInfoDelegate = (path) =>
            {
                return GetFileInfo(path);
            };
        }

        VirtualFileSystemInfo GetFileInfo(string path)
        {
            NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
            nvc["sessionId"] = _raltezaServer.SessionId;
            nvc["path"] = path;

            string requestUri = nvc.ToUtf8String();
            // Asks the server for a JSON body. The dictionary fills the header slot of
            // CreateRequest.
            Dictionary<string, string> httpRequestHeaders = new Dictionary<string, string>
            {
                { "Accept", "application/json" }
            };
            Request request = Request.CreateRequest("v1", "file", "GetFileInfo", requestUri, null, httpRequestHeaders, null);
            var fi = _raltezaServer.Client.Get<VirtualFileSystemInfo>(request);
            if (fi != null)
            {
                // Stamps the time this info was fetched from the server.
                fi.LastRefreshTimeUtc = DateTime.UtcNow;

                // A folder gains Directory. A file reported with no attributes gets Archive
                // instead, so its Attributes are never zero after this step.
                if (fi.IsFolder)
                {
                    fi.Attributes |= FileAttributes.Directory;
                }
                else if (fi.Attributes == (FileAttributes)0)
                {
                    fi.Attributes = FileAttributes.Archive;
                }

                // Applies only to paths with at least one '/'. For example "A/b.txt" splits into 2
                // parts, while "b.txt" splits into 1 and keeps only the bits set above.
                if (fi?.FullName?.Split('/')?.Length > 1)
                {
                    if (fi.PublicSharingDisabled)
                    {
                        fi.Attributes |= (FileAttributes)0x10000;
                    }
                    // Only the first matching storage type adds its bit, because the checks are
                    // chained with else-if. SMB is checked first.
                    if (fi.IsSMB)
                    {
                        fi.Attributes |= FileAttributes.NoScrubData;  // Attribute = do not scrub data: file is retrieved from UNC/NAS/SMB/CIFS server, not from virtual drive
                    }
                    else if (fi.IsOneDrive)
                    {
                        fi.Attributes |= (FileAttributes)0x40000;
                    }
                    else if (fi.IsSharePoint)
                    {
                        fi.Attributes |= (FileAttributes)0x80000;
                    }
                    else if (fi.IsAzureFileShare)
                    {
                        fi.Attributes |= (FileAttributes)0x100000;
                    }
                    else if (fi.IsAzureBlob)
                    {
                        fi.Attributes |= (FileAttributes)0x200000;
                    }
                    else if (fi.IsAzureDataLake)
                    {
                        fi.Attributes |= (FileAttributes)0x400000;
                    }
                }
            }
            return fi;
        }

        public static GetFileInfoApi Create(SoldaToServer raltezaServer)
        {
            return new GetFileInfoApi(raltezaServer);
        }
    }
}
