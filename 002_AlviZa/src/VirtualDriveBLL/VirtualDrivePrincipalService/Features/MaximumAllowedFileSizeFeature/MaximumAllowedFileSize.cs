/*
 * Decides whether a file is over a size limit, either by its byte count or by a marker at the
 * start of its name. The factory picks the disabled variant, which answers false to both checks,
 * for any limit of zero or below, and the enabled variant for a positive limit.
 */
namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.MaximumAllowedFileSizeFeature;

public interface IMaximumAllowedFileSize
{
    bool FileExceedsMaximumFileSizeAllowed(long fileSize);

    bool FileExceedsMaximumFileSizeAllowedBasedOnFileName(string fileName);
}

public class MaximumAllowedFileSizeDisabled : IMaximumAllowedFileSize
{
    public bool FileExceedsMaximumFileSizeAllowed(long fileSize)
    {
        return false;
    }

    public bool FileExceedsMaximumFileSizeAllowedBasedOnFileName(string fileName)
    {
        return false;
    }
}

public class MaximumAllowedFileSizeEnabled : IMaximumAllowedFileSize
{
    private double _maximumFileSizeAllowed;

    public MaximumAllowedFileSizeEnabled(double maximumFileSizeEnabled)
    {
        _maximumFileSizeAllowed = maximumFileSizeEnabled;
    }

    public bool FileExceedsMaximumFileSizeAllowed(long fileSize)
    {
        // The comparison is strict, so a file exactly at the limit passes. The long size is
        // compared against the double limit.
        if(fileSize > _maximumFileSizeAllowed)
        {
            return true;
        }

        return false;
    }

    public bool FileExceedsMaximumFileSizeAllowedBasedOnFileName(string fileName)
    {
        // A null name yields false through the null-conditional, as does any name that does not
        // begin with this exact marker.
        if(fileName?.StartsWith("[exceeded max download size]") == true)
        {
            return true;
        }

        return false;
    }
}

public class MaximumAllowedFileSizeFactory
{
    public static IMaximumAllowedFileSize Create(double maximumFileSize)
    {
        if(maximumFileSize <= 0)
        {
            return new MaximumAllowedFileSizeDisabled();
        }

        return new MaximumAllowedFileSizeEnabled(maximumFileSize);
    }
}
