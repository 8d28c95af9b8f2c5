using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.OS.WindowsAPI {
    /// <summary>
    /// Windows calls: window messages, program folders and registered applications.
    /// </summary>
    public static class Windows {
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The 32-bit Program Files folder.
        /// </summary>
        public static string GetProgramFilesDirectory() {
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        }

        /// <summary>
        /// Another application registered to open the extension: the executable of the "open"
        /// command of its file type, if that is not excludeExePathLower. Null when there is none.
        /// </summary>
        public static string AlternateAppPath(string extension, string excludeExePathLower) {
            string typeName = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(extension)?.GetValue("") as string;
            if (string.IsNullOrEmpty(typeName)) {
                return null;
            }
            string command = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey($@"{typeName}\shell\open\command")?.GetValue("") as string;
            if (string.IsNullOrEmpty(command)) {
                return null;
            }
            // The executable is the quoted first part of the command, or its part up to ".exe".
            command = command.Trim();
            int end = command.StartsWith("\"") ? command.IndexOf('"', 1) : command.ToLower().IndexOf(".exe") + 4;
            if (end < 4) {
                return null;
            }
            string exePath = command.StartsWith("\"") ? command.Substring(1, end - 1) : command.Substring(0, end);
            if (!File.Exists(exePath) || exePath.ToLower() == excludeExePathLower) {
                return null;
            }
            return exePath;
        }
    }
}
