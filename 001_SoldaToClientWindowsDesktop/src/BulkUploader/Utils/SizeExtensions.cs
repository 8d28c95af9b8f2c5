/*
 * Turns a byte count into text in the largest unit it reaches. It divides by 1024 until the value
 * is under 1024 or the unit is EB.
 */
using System;
using System.Globalization;

namespace SoldaTo.Client.Windows.Desktop.Utils
{
    public static class SizeExtensions
    {
        private static readonly string[] Units = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB" };

        /// <summary>
        /// A byte count in the largest unit it reaches (1024 each): 1536 with 1 decimal place gives "1.5 KB".
        /// </summary>
        public static string SizeSuffix(this long value, int decimalPlaces)
        {
            if (value < 0)
            {
                return "-" + SizeSuffix(-value, decimalPlaces);
            }
            int unit = 0;
            decimal size = value;
            // EB is the last unit, so any larger value stays in EB.
            while (size >= 1024 && unit < Units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            // Plain bytes round to whole numbers, so 1000 gives "1000 bytes". The current culture
            // picks the decimal separator.
            return string.Format(CultureInfo.CurrentCulture, "{0} {1}", Math.Round(size, unit == 0 ? 0 : decimalPlaces), Units[unit]);
        }
    }
}
