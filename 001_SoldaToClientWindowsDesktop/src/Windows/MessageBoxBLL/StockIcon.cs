/*
 * Asks the shell for a stock icon by its id and turns it into a WPF image. Load returns null when
 * the shell call fails. Once the image is made it destroys the icon handle, and it does so also
 * when the conversion throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SoldaTo.Client.Windows.Desktop.Windows.MessageBoxBLL
{
    /// <summary>
    /// Loads a shell stock icon (SHGetStockIconInfo) as an image for the message windows.
    /// </summary>
    public static class StockIcon
    {
        /// <summary>
        /// Field order and types mirror the native structure the shell fills; szPath is marshalled
        /// as a fixed buffer of 260 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHSTOCKICONINFO
        {
            public uint cbSize;
            public IntPtr hIcon;
            public int iSysImageIndex;
            public int iIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szPath;
        }

        private const uint SHGSI_ICON = 0x100;

        [DllImport("shell32", CharSet = CharSet.Unicode)]
        private static extern int SHGetStockIconInfo(int siid, uint flags, ref SHSTOCKICONINFO info);

        [DllImport("user32")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        public static ImageSource Load(int siid)
        {
            // cbSize must hold the structure's size before the call.
            var info = new SHSTOCKICONINFO { cbSize = (uint)Marshal.SizeOf(typeof(SHSTOCKICONINFO)) };
            // Any result other than zero is treated as failure.
            if (SHGetStockIconInfo(siid, SHGSI_ICON, ref info) != 0)
            {
                return null;
            }
            try
            {
                return Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DestroyIcon(info.hIcon);
            }
        }
    }
}
