/*
 * Pairs a lock state with the time it was checked.
 */
using System;

namespace SoldaTo.Client.Windows.Desktop.BLL.VirtualDrive
{
    public class FileLockInfo
    {
        public DateTime CheckTime { get; set; }
        public bool IsLocked { get; set; }
    }
}
