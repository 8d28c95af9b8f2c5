using System;
using callback.CBFSConnect;
using AlviZa.VirtualDriveBLL.Types;

namespace AlviZa.VirtualDriveBLL.Common
{
    public static class CbfsGetFileInfoEventArgsExtensions
    {
        /// <summary>
        /// Answers the request with the entry as it stands, in the form GetFileInfoCallback uses:
        /// local times, folders with size 0, allocation equal to size.
        /// </summary>
        public static void AssignFrom(this CBFSGetFileInfoEventArgs args, VirtualFileSystemInfo info)
        {
            args.CreationTime = info.CreationTimeUtc.ToLocalTime();
            args.LastAccessTime = new DateTime(0L);
            args.LastWriteTime = info.LastWriteTimeUtc.ToLocalTime();
            args.Size = info.IsFile ? info.Length : 0L;
            args.AllocationSize = args.Size;
            args.Attributes = (long)(uint)info.Attributes;
            args.HardLinkCount = 1;
            args.FileId = 0L;
            args.FileExists = info.Exists;
        }
    }
}
