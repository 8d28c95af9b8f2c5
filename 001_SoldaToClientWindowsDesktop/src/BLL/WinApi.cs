using System;
using System.Runtime.InteropServices;

namespace SoldaTo.Client.Windows.Desktop.BLL
{
    /// <summary>
    /// The user32 calls the client uses to talk to its other instance and to the Explorer
    /// extension: registered broadcast messages (through ElleVio's Windows) and WM_COPYDATA
    /// strings sent to the main window.
    /// </summary>
    public static class WinApi
    {
        public const int HWND_BROADCAST = 0xffff;
        public const int WM_COPYDATA = 0x004A;

        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpData;
        }

        public static int RegisterWindowMessage(string message) => (int)ElleVio.OS.WindowsAPI.Windows.RegisterWindowMessage(message);

        public static bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam) => ElleVio.OS.WindowsAPI.Windows.PostMessage(hwnd, (uint)msg, wparam, lparam);

        [DllImport("user32", CharSet = CharSet.Unicode)]
        private static extern int SendMessage(IntPtr hwnd, int msg, int wParam, ref COPYDATASTRUCT lParam);

        /// <summary>
        /// Sends the text to the window as WM_COPYDATA (UTF-16 with its terminating zero, in
        /// COPYDATASTRUCT.lpData). A zero handle (no main window saved yet) sends nothing.
        /// </summary>
        public static int SendWindowsStringMessage(int hwnd, int wParam, string message)
        {
            if (hwnd == 0)
            {
                return 0;
            }
            var data = new COPYDATASTRUCT
            {
                dwData = (IntPtr)100,
                cbData = (message.Length + 1) * 2,
                lpData = message
            };
            return SendMessage((IntPtr)hwnd, WM_COPYDATA, wParam, ref data);
        }
    }
}
