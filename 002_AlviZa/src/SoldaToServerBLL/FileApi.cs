/*
 * Offers the file operations as plain methods, each forwarding to a dedicated call object built
 * once in the constructor around the same server. Only the write and direct-upload objects also
 * receive the event dispatcher. Two members are internal, so only code in the same assembly can
 * ask for an upload link or the upload speed.
 */
using System;
using AlviZa.FileTransferBLL.UploadBLL;
using AlviZa.LogServiceBLL;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;

namespace AlviZa.SoldaToServerBLL
{
  public class FileApi
  {
    private CreateFileApi _createFileApi;
    private DeleteFileApi _deleteFileApi;
    private GetFileInfoApi _getFileInfoApi;
    private IsFileLockedApi _isFileLockedApi;
    private LockFileApi _lockFileApi;
    private CopyFileApi _copyFileApi;
    private MoveFileApi _moveFileApi;
    private ReadFileApi _readFileApi;
    private SetFileAttributesApi _setFileAttributesApi;
    private SetFileSizeApi _setFileSizeApi;
    private UnlockFileApi _unlockFileApi;
    private WriteFileApi _writeFileApi;
    private UploadFileDirectApi _uploadFileDirectApi;
    
    public FileApi(SoldaToServer raltezaServer, VirtualDriveEventDispatcher virtualDriveEventDispatcher)
    {
      _createFileApi = CreateFileApi.Create(raltezaServer);
      _deleteFileApi = DeleteFileApi.Create(raltezaServer);
      _getFileInfoApi = GetFileInfoApi.Create(raltezaServer);
      _isFileLockedApi = IsFileLockedApi.Create(raltezaServer);
      _lockFileApi = LockFileApi.Create(raltezaServer);
      _copyFileApi = CopyFileApi.Create(raltezaServer);
      _moveFileApi = MoveFileApi.Create(raltezaServer);
      _readFileApi = ReadFileApi.Create(raltezaServer);
      _setFileAttributesApi = SetFileAttributesApi.Create(raltezaServer);
      _setFileSizeApi = SetFileSizeApi.Create(raltezaServer);
      _unlockFileApi = UnlockFileApi.Create(raltezaServer);
      _writeFileApi = WriteFileApi.Create(raltezaServer, virtualDriveEventDispatcher);
      _uploadFileDirectApi = UploadFileDirectApi.Create(raltezaServer, virtualDriveEventDispatcher);
    }
    
    public VirtualFileSystemInfo CreateFile(string path)
    {
      return _createFileApi.CreateFileDelegate(path);
    }
    
    public void DeleteFile(string path)
    {
      _deleteFileApi.DeleteFileDelegate(path);
    }
    
    public VirtualFileSystemInfo GetFileInfo(string path)
    {
      return _getFileInfoApi.GetFileInfoDelegate(path);
    }
    
    /// <summary>
    /// Lock state comes from a direct method on the call object rather than a delegate, and
    /// LockFile below works the same way.
    /// </summary>
    public IsLocked2Info IsFileLocked(string path)
    {
      return _isFileLockedApi.IsFileLocked(path);
    }

    /// <summary>
    /// The coEdit flag is passed through unchanged to the lock call.
    /// </summary>
    public IsLocked2Info LockFile(string path, bool coEdit)
    {
      return _lockFileApi.LockFile(path, coEdit);
    }

    public void CopyFile(string oldPath, string newPath)
    {
      _copyFileApi.CopyFileDelegate(oldPath, newPath);
    }

    public void MoveFile(string oldPath, string newPath)
    {
      // Routes through ModeFileDelegate, the move object's delegate, with the old and new paths
      // kept in that order.
      _moveFileApi.ModeFileDelegate(oldPath, newPath);
    }

    /// <summary>
    /// Position and byte count are both long, so offsets past the int range pass through, and the
    /// timeout is forwarded as given.
    /// </summary>
    public byte[] ReadFile(string path, long position, long bytesToRead, TimeSpan timeout)
    {
      return _readFileApi.ReadFileDelegate(path, position, bytesToRead, timeout);
    }

    public void SetFileAttributes(string path, int attributes)
    {
      _setFileAttributesApi.SetFileAttributesDelegate(path, attributes);
    }
    
    /// <summary>
    /// Timestamps go through the attributes call object rather than their own. Each nullable time
    /// is passed as is, so null values reach that object unchanged.
    /// </summary>
    public void SetFileDateTime(string path, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime)
    {
      _setFileAttributesApi.SetFileDateTimeDelegate(path, creationTime, lastAccessTime, lastWriteTime);
    }

    public void SetFileSize(string path, long size)
    {
      _setFileSizeApi.SetFileSizeDelegate(path, size);
    }
    
    public void UnlockFile(string path)
    {
      _unlockFileApi.UnlockFileDelegate(path);
    }
    
    /// <summary>
    /// The server path is logged before the write starts, so a null model throws a
    /// NullReferenceException here before any write request is made.
    /// </summary>
    public void WriteFile(FileUploadModel model, byte[] data, long position, int totalBytesToWrite)
    {
      Log.LogInformation("WriteFile, FileName: " + model.ServerFilePath);
      _writeFileApi.WriteFileDelegate(model, data, position, totalBytesToWrite);
    }

    /// <summary>
    /// Returns the direct-upload object's task without awaiting it; the caller awaits the boolean
    /// result.
    /// </summary>
    internal System.Threading.Tasks.Task<bool> GetUploadLink(FileUploadModel model)
    {
      return _uploadFileDirectApi.GetFileUploadLinkAsync(model);
    }

    /// <summary>
    /// The speed is read from the write call object, not from the direct-upload one.
    /// </summary>
    internal double GetUploadSpeed()
    {
      return _writeFileApi.GetUploadSpeed();
    }

    /// <summary>
    /// Returns the upload object's task directly without awaiting it here, and the DateTime result
    /// comes from that task.
    /// </summary>
    public System.Threading.Tasks.Task<DateTime> UploadFileAsync(FileUploadModel model)
    {
      return _uploadFileDirectApi.UploadFileAsync(model);
    }
  }
}
