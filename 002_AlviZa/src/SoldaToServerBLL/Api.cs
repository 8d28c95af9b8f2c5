/*
 * Groups the file, directory and admin call sets around one server object; the constructor builds
 * each set once, and only the file set also receives the event dispatcher.
 */
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;

namespace AlviZa.SoldaToServerBLL
{
  public class Api
  {
    private FileApi _fileApi;
    public FileApi File => _fileApi;
    public DirectoryApi Directory { get; }
    public AdminUtilsApi AdminUtils { get; }

    public Api(SoldaToServer raltezaServer, SoldaToServerEvents soldaToServerEvents, VirtualDriveEventDispatcher virtualDriveEventDispatcher)
    {
      _fileApi = new FileApi(raltezaServer, virtualDriveEventDispatcher);
      Directory = new DirectoryApi(raltezaServer, soldaToServerEvents);
      AdminUtils = new AdminUtilsApi(raltezaServer);
    }
  }
}
