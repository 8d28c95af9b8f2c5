/*
 * Fetches a folder's VirtualFileSystemInfo from the server and adjusts it before returning it. The
 * result is time-stamped, and its Attributes are made to reflect folder or file. Extra bits are
 * added for sharing and storage type on nested paths. A root entry whose Name came back empty is
 * given its FullName as Name. A null reply is returned unchanged.
 */
using AlviZa.Common;
using AlviZa.HttpClientBLL.RequestTypes;
using AlviZa.VirtualDriveBLL.Types;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Web;

namespace AlviZa.SoldaToServerBLL
{
    public class GetDirectoryInfoApi
    {
        SoldaToServer _raltezaServer;

        Func<string, VirtualFileSystemInfo> _getDirectoryInfoDelegate;
        public Func<string, VirtualFileSystemInfo> GetDirectoryInfoDelegate
        {
            get
            {
                return _getDirectoryInfoDelegate;
            }
        }

        GetDirectoryInfoApi(SoldaToServer raltezaServer)
        {
            _raltezaServer = raltezaServer;
            _getDirectoryInfoDelegate = (path) =>
            {
                return GetDirectoryInfo(path);
            };
        }

        VirtualFileSystemInfo GetDirectoryInfo(string path)
        {
            NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
            nvc["sessionId"] = _raltezaServer.SessionId;
            nvc["path"] = path;

            string requestUri = nvc.ToUtf8String();
            Request request = Request.CreateRequest("v1", "folder", "GetDirectoryInfo", requestUri, null, null, null);
            VirtualFileSystemInfo di = _raltezaServer.Client.Get<VirtualFileSystemInfo>(request);

            if (di != null)
            {
                // Records when this copy was fetched, so callers can judge its age.
                di.LastRefreshTimeUtc = DateTime.UtcNow;

                // Folders always get the Directory bit on top of what the server sent. A
                // non-folder with no attributes at all becomes Archive, so it never reports zero.
                if (di.IsFolder)
                {
                    di.Attributes |= FileAttributes.Directory;
                }
                else if (di.Attributes == (FileAttributes)0)
                {
                    di.Attributes = FileAttributes.Archive;
                }

                // Runs only when FullName splits into two or more parts on '/'. For example
                // "Share/Docs" gives 2 parts and enters, while "Share" gives 1 and is skipped. A
                // null FullName makes the comparison false.
                if (di?.FullName?.Split('/')?.Length > 1)
                {
                    if (di.PublicSharingDisabled)
                    {
                        di.Attributes |= (FileAttributes)0x10000;
                    }
                    // This is an else-if chain, so at most one storage bit is added. The first
                    // true flag in the order SMB, OneDrive, SharePoint, AzureFileShare, AzureBlob,
                    // AzureDataLake wins.
                    if (di.IsSMB)
                    {
                        di.Attributes |= FileAttributes.NoScrubData;  // Attribute = do not scrub data: file is retrieved from UNC/NAS/SMB/CIFS server, not from virtual drive
                    }
                    else if (di.IsOneDrive)
                    {
                        di.Attributes |= (FileAttributes)0x40000;
                    }
                    else if (di.IsSharePoint)
                    {
                        di.Attributes |= (FileAttributes)0x80000;
                    }
                    else if (di.IsAzureFileShare)
                    {
                        di.Attributes |= (FileAttributes)0x100000;
                    }
                    else if (di.IsAzureBlob)
                    {
                        di.Attributes |= (FileAttributes)0x200000;
                    }
                    else if (di.IsAzureDataLake)
                    {
                        di.Attributes |= (FileAttributes)0x400000;
                    }
                }
                // This case and the block above exclude each other, because this one needs a
                // FullName with no '/'. For example, Exists true, Name "" and FullName "Projects"
                // gives Name "Projects".
                if (di != null && di.Exists && string.IsNullOrEmpty(di.Name)  // Root directory
                && !string.IsNullOrEmpty(di.FullName) && !di.FullName.Contains("\\") && !di.FullName.Contains("/"))  // Relative Path
                {
                    di.Name = di.FullName;
                }
            }
            return di;
        }

        public static GetDirectoryInfoApi Create(SoldaToServer raltezaServer)
        {
            return new GetDirectoryInfoApi(raltezaServer);
        }
    }
}
