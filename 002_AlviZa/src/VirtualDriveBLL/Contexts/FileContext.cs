using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace AlviZa.VirtualDriveBLL.Contexts
{
    /// <summary>
    /// State of one open file or folder, shared by all its handles. CBFS keeps it as a pinned
    /// GCHandle pointer (FileContext of the event arguments).
    /// </summary>
    public class FileContext
    {
        private int _openCount;

        public bool IsFile { get; set; }
        public bool IsNewFile { get; set; }
        public bool DeleteOnClose { get; set; }
        public bool HasDataToUpload { get; set; }
        /// <summary>An upload of this file failed or was cancelled: later writes are refused.</summary>
        public bool WriteIsCompromised { get; set; }

        /// <summary>The local cache stream all handles read and write.</summary>
        public Stream hStream { get; set; }
        public string LocalFileName { get; set; }
        public string FileId { get; set; }
        public DateTime CreationTimeUtc { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
        public FileAttributes Attributes { get; set; }

        public int OpenCount => _openCount;

        /// <summary>The (process id, handle) pairs that wrote to the file.</summary>
        public HashSet<(long, long)> WriteHandles { get; } = new HashSet<(long, long)>();

        public void IncrementCounter()
        {
            Interlocked.Increment(ref _openCount);
        }

        public void DecrementCounter()
        {
            Interlocked.Decrement(ref _openCount);
        }

        public static FileContext FileContextFromPointer(IntPtr pointer)
        {
            return pointer == IntPtr.Zero ? null : GCHandle.FromIntPtr(pointer).Target as FileContext;
        }
    }
}
