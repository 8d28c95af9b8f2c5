/*
 * Handles the mount event by accepting it with no further work.
 */
using callback.CBFSConnect;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks
{
    public class CBMount
    {
        public void Mount(object sender, CBFSConnect.CBFSMountEventArgs e)
        {
        }
    }
}
