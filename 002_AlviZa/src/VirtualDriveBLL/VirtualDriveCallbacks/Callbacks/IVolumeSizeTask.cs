/*
 * Contract for supplying a volume's disk space through a single method.
 */
using AlviZa.WindowsApi.Types;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks
{
    public interface IVolumeSizeTask
    {
        DiskSpace GetVolumeSize();
    }
}
