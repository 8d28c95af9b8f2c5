using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using callback.CBFSConnect;
using AlviZa.VirtualDriveBLL.Types;

namespace AlviZa.VirtualDriveBLL.Contexts
{
    /// <summary>
    /// One listing of a folder across the EnumerateDirectory calls: the entries fetched on the
    /// first call and how many of them were handed out.
    /// </summary>
    public class DirectoryEnumerationContext
    {
        private readonly List<VirtualFileSystemInfo> _fileList;
        private int _index;

        public DirectoryEnumerationContext(List<VirtualFileSystemInfo> fileList, string directoryName, string mask, CBFS cbfs)
        {
            // The mask is matched by the caller through cbfs.FileMatchesMask on every entry.
            _fileList = fileList ?? new List<VirtualFileSystemInfo>();
        }

        public bool GetNextFileInfo(out VirtualFileSystemInfo info)
        {
            if (_index >= _fileList.Count)
            {
                info = null;
                return false;
            }

            info = _fileList[_index++];
            return true;
        }

        public int GetIndex()
        {
            return _index;
        }

        public static DirectoryEnumerationContext DirectoryEnumerationContextFromPointer(IntPtr pointer)
        {
            return pointer == IntPtr.Zero ? null : GCHandle.FromIntPtr(pointer).Target as DirectoryEnumerationContext;
        }
    }
}
