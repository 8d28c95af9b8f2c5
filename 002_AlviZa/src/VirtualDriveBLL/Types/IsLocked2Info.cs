/*
 * Keeps one item's lock state as a count and flags, plus the UTC time it was last refreshed, which
 * RefreshNeeded compares against an interval.
 */
using System;

namespace AlviZa.VirtualDriveBLL.Types
{
    public class IsLocked2Info
    {
        public int LocksCount { get; set; }
        public bool LockedByMySessionId { get; set; }
        public bool LockedByMySessionIdForCoEdit { get; set; }
        public bool LockedByOtherSessionId { get; set; }
        public bool OpenedDirectly { get; set; }

        public DateTime LastRefreshTimeUtc { get; set; }

        public bool RefreshNeeded(double refreshIntervalInSeconds)
        {
            return (DateTime.UtcNow - LastRefreshTimeUtc).TotalSeconds > refreshIntervalInSeconds;
        }

        /// <summary>
        /// Locking is allowed only when no other session holds a lock and the item is not opened
        /// directly.
        /// </summary>
        public bool CanLock()
        {
            return !LockedByOtherSessionId && !OpenedDirectly;
        }
    }
}
