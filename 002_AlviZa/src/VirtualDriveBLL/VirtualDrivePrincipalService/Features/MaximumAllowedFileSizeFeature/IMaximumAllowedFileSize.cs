namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.MaximumAllowedFileSizeFeature
{
    /// <summary>
    /// Size limit checks, either by byte count or by file name.
    /// </summary>
    public interface IMaximumAllowedFileSize
    {
        bool FileExceedsMaximumFileSizeAllowed(long fileSize);
        bool FileExceedsMaximumFileSizeAllowedBasedOnFileName(string fileName);
    }
}
