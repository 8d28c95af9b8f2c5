/*
 * Lists a remote folder's children and adjusts their attributes. The public delegate is bound to
 * GetChildrenFast, which chooses a request method by server version and adds compression headers.
 * It runs the request through a per-path handler, then stamps refresh times and flag bits on each
 * entry. Handlers sit in a concurrent dictionary keyed by the caller's path, so overlapping loads
 * of one folder share a handler until the first finisher removes it. Slow loads are raised through
 * the server events, and their answer goes back to the handler as a cancel flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Web;
using AlviZa.Common;
using AlviZa.FileTransferBLL.DownloadBLL;
using AlviZa.HttpClientBLL;
using AlviZa.HttpClientBLL.RequestTypes;
using AlviZa.LogServiceBLL;
using AlviZa.VirtualDriveBLL.Types;

namespace AlviZa.SoldaToServerBLL
{
  public class GetChildrenApi
  {
    /// <summary>
    /// These are custom flag values that get OR'd into an entry's attributes to mark sharing state
    /// or storage type. SMB entries use the standard NoScrubData bit instead of one of these.
    /// </summary>
    private const System.IO.FileAttributes PublicSharingDisabledAttribute = (System.IO.FileAttributes)0x10000;
    private const System.IO.FileAttributes OneDriveAttribute = (System.IO.FileAttributes)0x40000;
    private const System.IO.FileAttributes SharePointAttribute = (System.IO.FileAttributes)0x80000;
    private const System.IO.FileAttributes AzureFileShareAttribute = (System.IO.FileAttributes)0x100000;
    private const System.IO.FileAttributes AzureBlobAttribute = (System.IO.FileAttributes)0x200000;
    private const System.IO.FileAttributes AzureDataLakeAttribute = (System.IO.FileAttributes)0x400000;

    private SoldaToServer _raltezaServer;
    private SoldaToServerEvents _soldaToServerEvents;
    private Func<string, List<VirtualFileSystemInfo>> _getChildrenDelegate;
    public Func<string, List<VirtualFileSystemInfo>> GetChildrenDelegate => _getChildrenDelegate;
    
    /// <summary>
    /// Keys are the untrimmed path the caller passed. So "\docs" and "\docs\" get separate
    /// handlers, even though both send the same trimmed path to the server.
    /// </summary>
    private ConcurrentDictionary<string, OperationTakingTooLongHandler<List<VirtualFileSystemInfo>>> _operationsDictionary;

    private GetChildrenApi(SoldaToServer raltezaServer, SoldaToServerEvents soldaToServerEvents)
    {
      _raltezaServer = raltezaServer;
      _soldaToServerEvents = soldaToServerEvents;
      _operationsDictionary = new ConcurrentDictionary<string, OperationTakingTooLongHandler<List<VirtualFileSystemInfo>>>();
      _getChildrenDelegate = GetChildrenFast;
    }

    private List<VirtualFileSystemInfo> GetChildrenWithHiddenFiles(string path)
    {
      var keyValueCollection = HttpUtility.ParseQueryString(string.Empty);
      keyValueCollection["sessionId"] = _raltezaServer.SessionId;
      keyValueCollection["path"] = path.TrimEnd(new[] { '/', '\\' });
      keyValueCollection["skipHiddenFiles"] = false.ToString();
      var request = Request.CreateRequest("v1", "folder", "GetChildren",
        keyValueCollection.ToUtf8String(), null, null, null);
      var virtualFileSystemInfos = 
        _operationsDictionary
          .GetOrAdd(path, new OperationTakingTooLongHandler<List<VirtualFileSystemInfo>>(path, _raltezaServer,
            OperationIsTakingTooLong, OperationIsDone, _raltezaServer.ServerConfig.OperationTimeout))
          .Execute(request);

      _operationsDictionary.TryRemove(path, out var handler);
      handler.Stop();
      
      var retrievalTime = DateTime.UtcNow;
      foreach(var childFile in virtualFileSystemInfos)
      {
        childFile.LastRefreshTimeUtc = retrievalTime;
      }
      
      return virtualFileSystemInfos;
    }
    
    private List<VirtualFileSystemInfo> GetChildrenNoHiddenFiles(string path)
    {
      var keyValueCollection = HttpUtility.ParseQueryString(string.Empty);
      keyValueCollection["sessionId"] = _raltezaServer.SessionId;
      keyValueCollection["path"] = path.TrimEnd(new[] { '/', '\\' });
      var request = Request.CreateRequest("v1", "folder", "GetChildren",
        keyValueCollection.ToUtf8String(), null, null, null);
      
      var virtualFileSystemInfos = 
        _operationsDictionary
          .GetOrAdd(path, new OperationTakingTooLongHandler<List<VirtualFileSystemInfo>>(path, _raltezaServer,
            OperationIsTakingTooLong, OperationIsDone, _raltezaServer.ServerConfig.OperationTimeout))
          .Execute(request);

      _operationsDictionary.TryRemove(path, out var handler);
      handler.Stop();
      
      var retrievalTime = DateTime.UtcNow;
      foreach(var childFile in virtualFileSystemInfos)
      {
        childFile.LastRefreshTimeUtc = retrievalTime;
      }
      
      return virtualFileSystemInfos;
    }

    private List<VirtualFileSystemInfo> GetChildrenFast(string path)
    {
      var keyValueCollection = HttpUtility.ParseQueryString(string.Empty);
      keyValueCollection["sessionId"] = _raltezaServer.SessionId;
      // Trailing slashes and backslashes are trimmed for the request only: "/docs//" becomes
      // "/docs", and a bare "/" becomes an empty string.
      keyValueCollection["path"] = path.TrimEnd(new[] { '/', '\\' });

      var requestMethod = (_raltezaServer.ServerVersion != null && _raltezaServer.ServerVersion >= new Version("6.4.0.80")) ? "GetChildren4" : "GetChildren2";

      // When a listing of the same path is already in flight, GetOrAdd returns that existing
      // handler and both callers execute through it. The new handler built as the argument is then
      // not stored.
      var handler = _operationsDictionary.GetOrAdd(path,
        new OperationTakingTooLongHandler<List<VirtualFileSystemInfo>>(
          path, _raltezaServer,
          OperationIsTakingTooLong,
          OperationIsDone, 
          _raltezaServer.ServerConfig.OperationTimeout)
      );
      
      var headers = new Dictionary<string, string>
      {
        {"Accept", "application/json"}
      };
      // When the configuration marks the server as behind Cloudflare, the request gets the
      // standard Accept-Encoding plus Cache-Control no-transform, which asks intermediaries not to
      // alter the body. Other servers get X-Accept-Encoding instead.
      if (_raltezaServer.SupportsCompression)
      {
        if (_raltezaServer.ServerConfig.IsCloudFlare)
        {
          headers.Add("Cache-Control", "no-transform");
          headers.Add("Accept-Encoding", "gzip");
        }
        else
        {
          headers.Add("X-Accept-Encoding", "gzip");
        }
      }
      
      var request = Request.CreateRequest(
        "v1", 
        "folder", 
        requestMethod,
        keyValueCollection.ToUtf8String(),
        null,
        headers,
        null
        );
      
      var virtualFileSystemInfos = handler.Execute(request);

      // Whichever overlapping caller finishes first removes and stops the shared handler, so a
      // later caller for the same path may find nothing and only log a warning.
      if (_operationsDictionary.TryRemove(path, out var oldHandler) && oldHandler != null)
      {
        oldHandler.Stop();
      }
      else
      {
        Log.LogWarning(requestMethod + ", OperationTakingTooLongHandler not found, Path: " + path);
      }

      // A null listing is returned as null and skips the attribute pass.
      if (virtualFileSystemInfos == null) return null;
      
      // The stamp lies in the future by the download cache timeout in seconds: a 30 second timeout
      // stamps every entry in the batch with the current UTC time plus 30 seconds.
      var retrievalTime = DateTime.UtcNow + TimeSpan.FromSeconds(FileDownloader.FileCacheTimeout);
      foreach (var virtualInfo in virtualFileSystemInfos)
      {
        // Entries with an empty name are logged but are still kept and processed.
        if (string.IsNullOrEmpty(virtualInfo.Name))
        {
          Log.LogWarning(requestMethod + ", name is invalid, Path: " + path + ", fullName: " + virtualInfo.FullName);
        }
        
        virtualInfo.LastRefreshTimeUtc = retrievalTime;
        // Folders gain the Directory bit. Files that arrive with no attributes become Archive, so
        // no file leaves with a zero value.
        if (virtualInfo.IsFolder)
        {
          virtualInfo.Attributes |= System.IO.FileAttributes.Directory;
        }
        else
        {
          if (virtualInfo.Attributes == 0)
          {
            virtualInfo.Attributes = System.IO.FileAttributes.Archive;
          }
        }
        
        // Only entries whose full name contains a '/' get the sharing and storage marks:
        // "share/a.txt" splits into two parts and qualifies, while "a.txt" does not. A null full
        // name also skips them.
        if (virtualInfo?.FullName?.Split('/')?.Length > 1)
        {
          if (virtualInfo.PublicSharingDisabled)
          {
            virtualInfo.Attributes |= PublicSharingDisabledAttribute;
          }

          // The storage checks run in a fixed order and each continue ends work on the entry. So
          // an entry flagged as both SMB and OneDrive gets only the SMB mark.
          if (virtualInfo.IsSMB)
          {
            virtualInfo.Attributes |= System.IO.FileAttributes.NoScrubData;
            continue;
          }

          if (virtualInfo.IsOneDrive)
          {
            virtualInfo.Attributes |= OneDriveAttribute;
            continue;
          }
          
          if (virtualInfo.IsSharePoint)
          {
            virtualInfo.Attributes |= SharePointAttribute;
            continue;
          }

          if (virtualInfo.IsAzureFileShare)
          {
            virtualInfo.Attributes |= AzureFileShareAttribute;
            continue;
          }

          if (virtualInfo.IsAzureBlob)
          {
            virtualInfo.Attributes |= AzureBlobAttribute;
            continue;
          }

          if (virtualInfo.IsAzureDataLake)
          {
            virtualInfo.Attributes |= AzureDataLakeAttribute;
          }
        }
      }

      return virtualFileSystemInfos;
    }

    /// <summary>
    /// Builds the slow-load prompt for the folder and returns the subscriber's cancel choice. With
    /// no subscribers the events class answers false, so no cancel is requested.
    /// </summary>
    private bool OperationIsTakingTooLong(string directoryPath)
    {
      var eventArgs = new AlviZa.SoldaToServerBLL.Events.ServerEventsEventArgs.OperationIsTakingTooLongEventArgs(directoryPath,
        "Loading the directory " + directoryPath + " is taking longer than expected.  Do you want to continue waiting for it to load or cancel?");
      var result = _soldaToServerEvents.InvokeOperationIsTakingTooLong(eventArgs);
      return result.CancelOperation;
    }
    
    private void OperationIsDone(string directoryPath)
    {
      _soldaToServerEvents.InvokeOperationIsDone(directoryPath);
    }

    private bool ServerSupportsGetChildrenWithHiddenFiles(Version serverVersion)
    {
      if (serverVersion >= new Version("5.4.2.5"))
      {
        return true;
      }
      
      return false;
    }

    public static GetChildrenApi Create(SoldaToServer raltezaServer, SoldaToServerEvents soldaToServerEvents)
    {
      return new GetChildrenApi(raltezaServer, soldaToServerEvents);
    }
  }
}
