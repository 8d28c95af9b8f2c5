/*
 * Offers the folder operations as plain methods, each forwarding to the delegate of a dedicated
 * call object built once in the constructor. Every call object wraps the same server object. Only
 * the children lookup also takes the server events, which it uses to report slow folder loads.
 * Nothing is kept beyond these call objects.
 */
using System.Collections.Generic;
using System.IO;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.WindowsApi.Types;

namespace AlviZa.SoldaToServerBLL
{
  public class DirectoryApi
  {
    private CreateDirectoryApi _createDirectoryApi;
    private DeleteDirectoryApi _deleteDirectoryApi;
    private GetChildrenApi _getChildrenApi;
    private GetDirectoryInfoApi _getDirectoryInfoApi;
    private GetVolumeSizeApi _getVolumeSizeApi;
    private MoveDirectoryApi _moveDirectoryApi;
    
    public DirectoryApi(SoldaToServer raltezaServer, SoldaToServerEvents soldaToServerEvents)
    {
      _createDirectoryApi = CreateDirectoryApi.Create(raltezaServer);
      _deleteDirectoryApi = DeleteDirectoryApi.Create(raltezaServer);
      _getChildrenApi = GetChildrenApi.Create(raltezaServer, soldaToServerEvents);
      _getDirectoryInfoApi = GetDirectoryInfoApi.Create(raltezaServer);
      _getVolumeSizeApi = GetVolumeSizeApi.Create(raltezaServer);
      _moveDirectoryApi = MoveDirectoryApi.Create(raltezaServer);
    }
    
    public bool CreateDirectory(string path)
    {
      return _createDirectoryApi.CreateDirectoryDelegate(path);
    }
    
    public void DeleteDirectory(string path)
    {
      _deleteDirectoryApi.DeleteDirectoryDelegate(path);
    }

    /// <summary>
    /// Returns whatever the children delegate yields, which is null when the listing request
    /// produces no result, so callers must check for null.
    /// </summary>
    public List<VirtualFileSystemInfo> GetChildren(string path)
    {
      return _getChildrenApi.GetChildrenDelegate(path);
    }
    
    public VirtualFileSystemInfo GetDirectoryInfo(string path)
    {
      return _getDirectoryInfoApi.GetDirectoryInfoDelegate(path);
    }
    
    public DiskSpace GetVolumeSize(string rootPath)
    {
      return _getVolumeSizeApi.GetVolumeSizeDelegate(rootPath);
    }

    public void MoveDirectory(string oldPath, string newPath)
    {
      _moveDirectoryApi.MoveDirectoryDelegate(oldPath, newPath);
    }
  }
}
