using callback.CBFSConnect;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks
{
    public class CBUnmount
    {
        /// <summary>
        /// Unmount is accepted without cleanup; cached size state stays in the size handler.
        /// </summary>
        public void Unmount(object sender, CBFSConnect.CBFSUnmountEventArgs e)
        {
            //dont really have to do anything, just return
        }
    }
}
