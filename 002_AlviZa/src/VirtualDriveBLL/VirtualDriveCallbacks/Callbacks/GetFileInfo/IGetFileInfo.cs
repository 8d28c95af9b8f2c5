/*
 * Declares a yes-or-no check made against CBFSConnect get-file-info event args.
 */
using callback.CBFSConnect;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks.GetFileInfo
{
    public interface IGetFileInfo
    {
        bool CanGetFileInfo(CBFSGetFileInfoEventArgs e);
    }

}
