namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.LogBlockedFilesFeature
{
    /// <summary>
    /// Records a message about a blocked file.
    /// </summary>
    public interface ILogBlockedFiles
    {
        void Log(string message);
    }
}
