/*
 * Declares the handler for a CBFSConnect get-file-info event.
 */
using callback.CBFSConnect;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks.GetFileInfo
{
    public interface ICbGetFileInfo
    {
        void CBGetFileInfo(object sender, CBFSGetFileInfoEventArgs e);
    }

}
