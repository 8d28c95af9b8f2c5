/*
 * Local-time conversion helpers for DateTime values.
 */
using System;

namespace AlviZa.Common
{
    /// <summary>
    /// Date and time helpers.
    /// </summary>
    public static class DateTimeExtensions
    {
        public static DateTime CustomConvertToLocal(this DateTime utc)
        {
            return utc.ToLocalTime();
        }

        /// <summary>
        /// Captured once at type initialization, so later offset changes are not seen.
        /// </summary>
        public static TimeSpan CurrentUtcOffset { get; } = DateTime.Now - DateTime.UtcNow;
    }
}
