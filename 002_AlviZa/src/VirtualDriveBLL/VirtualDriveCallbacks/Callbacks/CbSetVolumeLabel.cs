/*
 * Ignores label changes, so reads keep returning the fixed "Folder Drive" label.
 */
using callback.CBFSConnect;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks
{
    public class CbSetVolumeLabel
    {
        public void CBSetVolumeLabel(object sender, CBFSConnect.CBFSSetVolumeLabelEventArgs e)
        {
        }
    }
}
