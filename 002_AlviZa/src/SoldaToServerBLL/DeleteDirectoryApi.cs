/*
 * Deletes a remote folder with a GET request to the folder service, exposed as a delegate that the
 * private constructor binds once and that is reached through Create.
 */
using System;
using System.Web;
using AlviZa.Common;
using AlviZa.HttpClientBLL;
using AlviZa.HttpClientBLL.RequestTypes;

namespace AlviZa.SoldaToServerBLL
{
  public class DeleteDirectoryApi
  {
    private SoldaToServer _raltezaServer;
    private Action<string> _deleteDirectoryDelegate;
    public Action<string> DeleteDirectoryDelegate => _deleteDirectoryDelegate;

    private DeleteDirectoryApi(SoldaToServer raltezaServer)
    {
      _raltezaServer = raltezaServer;
      _deleteDirectoryDelegate = DeleteDirectory;
    }
    
    /// <summary>
    /// Sends the path unchanged, unlike folder creation, which splits it. The boolean reply is
    /// discarded, so callers get no outcome from this method.
    /// </summary>
    private void DeleteDirectory(string path)
    {
      var keyValueCollection = HttpUtility.ParseQueryString(string.Empty);
      keyValueCollection["sessionId"] = _raltezaServer.SessionId;
      keyValueCollection["path"] = path;
      var request = Request.CreateRequest("v1", "folder", "DeleteDirectory",
        keyValueCollection.ToUtf8String(), null, null, null);
      _raltezaServer.Client.Get<bool>(request);
    }
    
    public static DeleteDirectoryApi Create(SoldaToServer raltezaServer)
    {
      return new DeleteDirectoryApi(raltezaServer);
    }
  }
}
