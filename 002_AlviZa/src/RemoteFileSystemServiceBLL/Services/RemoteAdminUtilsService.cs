/*
 * Passes admin log messages straight to the injected AdminUtilsApi and returns its answer
 * unchanged.
 */
using AlviZa.SoldaToServerBLL;

namespace AlviZa.RemoteFileSystemServiceBLL.Services
{
    public class RemoteAdminUtilsService : IRemoteAdminUtilsService
    {
        private readonly AdminUtilsApi _adminUtilsApi;

        public RemoteAdminUtilsService(AdminUtilsApi adminUtilsApi)
        {
            _adminUtilsApi = adminUtilsApi;
        }

        public string AdminLog(string message)
        {
            return _adminUtilsApi.AdminLog(message);
        }
    }
}
