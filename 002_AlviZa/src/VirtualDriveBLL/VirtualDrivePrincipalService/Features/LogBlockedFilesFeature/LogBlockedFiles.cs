using System;
using AlviZa.RemoteFileSystemServiceBLL.Services;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.LogBlockedFilesFeature;

public interface ILogBlockedFiles
{
    void Log(string message);
}

public class LogBlockedFilesDisabled : ILogBlockedFiles
{
    public void Log(string message)
    {
        
    }
}

public class LogBlockedFilesEnabled : ILogBlockedFiles
{
    private readonly IRemoteAdminUtilsService _adminUtilsService;
    private string _filePath = string.Empty;
    private DateTime _lastLoggedDateTime = DateTime.MinValue;

    public LogBlockedFilesEnabled(IRemoteAdminUtilsService adminUtilsService)
    {
        _adminUtilsService = adminUtilsService;
    }

    public void Log(string path)
    {
        // Repeats of one path stay suppressed while calls keep arriving less than a second apart,
        // because the time is updated on every call, whether or not anything was logged. For
        // example, the same path at 0.0, 0.8 and 1.6 seconds logs only once.
        if (!_filePath.Equals(path) || DateTime.Now.Subtract(_lastLoggedDateTime).TotalSeconds > 1)
        {
            _adminUtilsService.AdminLog($"Blocked file, path: {path}");
            _filePath = path;
        }

        _lastLoggedDateTime = DateTime.Now;
    }
}

public class LogBlockedFilesFactory
    {
        private static Version _featureEnabledAfter = new Version("6.1.0.0");
        
        public static ILogBlockedFiles Create(IRemoteAdminUtilsService adminUtilsService, Version serverVersion)
        {
            if(serverVersion >= _featureEnabledAfter)
            {
                return new LogBlockedFilesEnabled(adminUtilsService);
            }
            
            return new LogBlockedFilesDisabled();
        }
    }
