/*
 * Creates one remote folder through a GET request to the folder service. The work is exposed as a
 * delegate that the private constructor binds once, and instances come only from Create.
 */
using System;
using System.Collections.Concurrent;
using System.Web;
using AlviZa.Common;
using AlviZa.HttpClientBLL;
using AlviZa.HttpClientBLL.RequestTypes;
using Path = System.IO.Path;

namespace AlviZa.SoldaToServerBLL
{
  public class CreateDirectoryApi
  {
    private SoldaToServer _raltezaServer;
    private Func<string, bool> _createDirectoryDelegate;
    public Func<string, bool> CreateDirectoryDelegate => _createDirectoryDelegate;

    private CreateDirectoryApi(SoldaToServer raltezaServer)
    {
      _raltezaServer = raltezaServer;
      _createDirectoryDelegate = CreateDirectory;
    }
    
    /// <summary>
    /// Splits the full path into parent and new name: @"\docs\reports" sends path "\docs" and name
    /// "reports", while a trailing separator leaves the name empty. The server's boolean reply is
    /// returned as is.
    /// </summary>
    private bool CreateDirectory(string path)
    {
      var keyValueCollection = HttpUtility.ParseQueryString(string.Empty);
      keyValueCollection["sessionId"] = _raltezaServer.SessionId;
      keyValueCollection["path"] = Path.GetDirectoryName(path);
      keyValueCollection["name"] = Path.GetFileName(path);
      var request = Request.CreateRequest("v1", "folder", "CreateDirectory",
        keyValueCollection.ToUtf8String(), null, null, null);
      var retVal = _raltezaServer.Client.Get<bool>(request);
      return retVal;
    }
    
    public static CreateDirectoryApi Create(SoldaToServer raltezaServer)
    {
      return new CreateDirectoryApi(raltezaServer);
    }
  }
}
