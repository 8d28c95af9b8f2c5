// Stand-in for the LogicNP EZNamespaceExtensions library (see NSEItem.cs): the shell look-ups the
// extension asks of it. Windows' system image list is Explorer's and is not here, so a file type's
// icon index is its place in a list kept for the process, one entry per extension.
using System.Collections.Generic;
using Microsoft.Win32;

namespace LogicNP.EZNamespaceExtensions
{
    public static class Utils
    {
        static readonly List<string> SystemIcons = new List<string>();

        public static int GetSystemIconIndexFromExtension(string extension, GetSystemIconIndexFlags flags)
        {
            lock (SystemIcons)
            {
                var ext = (extension ?? "").ToLowerInvariant();
                if (!SystemIcons.Contains(ext)) SystemIcons.Add(ext);
                return SystemIcons.IndexOf(ext);
            }
        }

        /// <summary>The registered type's friendly name, or "EXT File" as Windows shows an
        /// unregistered type.</summary>
        public static string GetFileTypeFromExtension(string extension)
        {
            var progId = string.IsNullOrEmpty(extension) ? null : Registry.ClassesRoot.OpenSubKey(extension)?.GetValue("") as string;
            var name = progId == null ? null : Registry.ClassesRoot.OpenSubKey(progId)?.GetValue("") as string;
            if (!string.IsNullOrEmpty(name)) return name;
            var ext = (extension ?? "").TrimStart('.').ToUpperInvariant();
            return ext.Length == 0 ? "File" : ext + " File";
        }
    }
}
