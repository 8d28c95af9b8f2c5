/*
 * Wraps shell32 calls that tell Explorer something changed: an item, a folder, a drive's free
 * space, or the drives view. Paths are copied into unmanaged memory for each call and freed right
 * after. NotifyDriveSizeChanged prefers a parsed item ID list, which it frees with FreeCoTaskMem,
 * and falls back to the path form.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.OS.Shell
{
    public class ShellFunctions
    {
        #region Constants
        public const uint SHCNE_MEDIAREMOVED = 0x00000040;
        public const uint SHCNE_DRIVEREMOVED = 0x00000080;
        public const uint SHCNE_DRIVEADD = 0x00000100;
        private const uint SHCNE_UPDATEDIR = 0x00001000;
        public const uint SHCNE_UPDATEITEM = 0x00002000;
        public const uint SHCNE_FREESPACE = 0x00040000;
        public const uint SHCNE_ASSOCCHANGED = 0x08000000;
        public const uint SHCNF_IDLIST = 0x0000;
        public const uint SHCNF_IDPATHA = 0x0001;
        public const uint SHCNF_IDPATHW = 0x0005;
        /// <summary>
        /// SHCNF_PATH is the wide-string path form, matching the UTF-16 strings that
        /// StringToHGlobalAuto produces on Windows.
        /// </summary>
        public const uint SHCNF_PATH = SHCNF_IDPATHW;

        private const uint CSIDL_DRIVES = 0x0011;
        #endregion

        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void SHChangeNotify(uint wEventId, uint uFlags, nint dwItem1, nint dwItem2);
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern uint SHGetSpecialFolderLocation(nint hWnd, uint nFolder, out nint Pidl);
        [DllImport("shell32.dll", SetLastError = true)]
        public static extern void SHParseDisplayName([MarshalAs(UnmanagedType.LPWStr)] string name, nint bindingContext, out nint pidl, uint sfgaoIn, out uint psfgaoOut);
        public static void NotifyFileChanged(string filePath)
        {
            // A zero pointer skips the notification, so nothing is sent or freed.
            nint itemIDList = Marshal.StringToHGlobalAuto(filePath);
            if (itemIDList != default)
            {
                SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATH, itemIDList, IntPtr.Zero);
                Marshal.FreeHGlobal(itemIDList);
            }
        }
        public static void NotifyDirectoryChanged(string dirPath)
        {
            nint itemIDList = Marshal.StringToHGlobalAuto(dirPath);
            if (itemIDList != default)
            {
                SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATH, itemIDList, IntPtr.Zero);
                Marshal.FreeHGlobal(itemIDList);
                Trace.WriteLine("NotifyDirectoryChanged, pidl: " + dirPath);
            }
        }
        public static void NotifyDriveSizeChanged(string dirPath)
        {
            // The attribute query is 0 and its output is discarded; only the pidl is used.
            SHParseDisplayName(dirPath, IntPtr.Zero, out nint pidl, 0, out _);
            if (pidl != IntPtr.Zero)
            {
                SHChangeNotify(SHCNE_FREESPACE, SHCNF_IDLIST, pidl, IntPtr.Zero);
                Marshal.FreeCoTaskMem(pidl);
                Trace.WriteLine("NotifyDriveSizeChanged, pidl: " + dirPath);
            }
            else
            {
                // Fallback when the path could not be parsed to an item ID list: notify with the
                // raw path instead.
                nint itemIDList = Marshal.StringToHGlobalAuto(dirPath);
                if (itemIDList != default)
                {
                    SHChangeNotify(SHCNE_FREESPACE, SHCNF_PATH, itemIDList, IntPtr.Zero);
                    Marshal.FreeHGlobal(itemIDList);
                    Trace.WriteLine("NotifyDriveSizeChanged, path: " + dirPath);
                }
            }
        }
        /// <summary>
        /// Sends a global association-change notice, then one for the drives folder's item ID list
        /// so the Computer view redraws; any exception is only traced.
        /// </summary>
        public static void RefreshMyComputer()
        {
            try
            {
                nint pidlDrives = IntPtr.Zero;
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
                // The returned status is not checked.
                _ = SHGetSpecialFolderLocation(IntPtr.Zero, CSIDL_DRIVES, out pidlDrives);
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, pidlDrives, IntPtr.Zero);
            }
            catch (System.Exception exc)
            {
                Trace.WriteLine($"Refresh MyComputer issue: {exc.Message}");
            }
        }
    }
}
