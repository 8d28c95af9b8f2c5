/*
 * Gives every volume ID request the same fixed numeric ID, whatever the volume is.
 */
using callback.CBFSConnect;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks
{
    public class CbGetVolumeId
    {
        public void CBGetVolumeId(object sender, CBFSConnect.CBFSGetVolumeIdEventArgs e)
        {
            e.VolumeId = 305419896;
        }
    }
}
