using System;
using System.Runtime.InteropServices;

namespace AlviZa.VirtualDriveBLL.Contexts
{
    /// <summary>
    /// The process behind one handle of an open file, kept by CBFS as a pinned GCHandle pointer.
    /// </summary>
    public class HandleContext
    {
        public long ProcessId { get; set; }
        public string ProcessName { get; set; }
        public bool IsWriteHandle { get; set; }

        public bool IsExplorer()
        {
            return string.Equals(ProcessName, "explorer.exe", StringComparison.OrdinalIgnoreCase);
        }

        public static HandleContext HandleContextFromPointer(IntPtr pointer)
        {
            return pointer == IntPtr.Zero ? null : GCHandle.FromIntPtr(pointer).Target as HandleContext;
        }
    }
}
