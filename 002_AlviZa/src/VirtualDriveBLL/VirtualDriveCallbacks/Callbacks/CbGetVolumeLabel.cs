/*
 * Answers every volume label request with the fixed text "Folder Drive" in the event buffer.
 */
using callback.CBFSConnect;
using System;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks
{
    class CbGetVolumeLabel
    {
        public void CBGetVolumeLabel(object sender, CBFSConnect.CBFSGetVolumeLabelEventArgs e)
        {
            e.Buffer = "Folder Drive";
        }
    }
}
