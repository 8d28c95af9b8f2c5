/*
 * Declares the handler for a CBFSConnect directory-enumeration event, taking sender and event
 * args.
 */
using callback.CBFSConnect;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks.EnumerateDirectory
{
    public interface ICbEnumerateDirectory
    {
        void CbEnumerateDirectory(object sender, CBFSEnumerateDirectoryEventArgs e);
    }
}
