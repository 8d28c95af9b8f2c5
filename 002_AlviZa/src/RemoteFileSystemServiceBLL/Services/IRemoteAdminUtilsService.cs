/*
 * Declares a remote admin call taking a message and returning a string.
 */
namespace AlviZa.RemoteFileSystemServiceBLL.Services
{
    public interface IRemoteAdminUtilsService
    {
        string AdminLog(string message);
    }
}
