// Stand-in for the CBFS Connect library's event arguments (see CBFS.cs): only the members the
// project's code reads or sets. All are settable, so a test can fill a file call's inputs.
using System;

namespace callback.CBFSConnect
{
    // The volume events: their members stand on the base types in namespace CBFSConnect below,
    // the name form some handlers use.
    public class CBFSMountEventArgs : global::CBFSConnect.CBFSMountEventArgs { }
    public class CBFSUnmountEventArgs : global::CBFSConnect.CBFSUnmountEventArgs { }
    public class CBFSGetVolumeSizeEventArgs : global::CBFSConnect.CBFSGetVolumeSizeEventArgs { }
    public class CBFSGetVolumeLabelEventArgs : global::CBFSConnect.CBFSGetVolumeLabelEventArgs { }
    public class CBFSSetVolumeLabelEventArgs : global::CBFSConnect.CBFSSetVolumeLabelEventArgs { }
    public class CBFSGetVolumeIdEventArgs : global::CBFSConnect.CBFSGetVolumeIdEventArgs { }

    public class CBFSSetAllocationSizeEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public long AllocationSize { get; set; }
        public int ResultCode { get; set; }
    }

    public class CBFSCreateFileEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public int DesiredAccess { get; set; }
        public int Attributes { get; set; }
        public int ShareMode { get; set; }
        public int NTCreateDisposition { get; set; }
        public long HandleInfo { get; set; }
        public IntPtr FileContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public int ResultCode { get; set; }
    }

    public class CBFSOpenFileEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public int DesiredAccess { get; set; }
        public int Attributes { get; set; }
        public int ShareMode { get; set; }
        public long HandleInfo { get; set; }
        public IntPtr FileContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public int ResultCode { get; set; }
    }

    public class CBFSCloseFileEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public bool PendingDeletion { get; set; }
        public long HandleInfo { get; set; }
        public IntPtr FileContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public int ResultCode { get; set; }
    }

    public class CBFSCleanupFileEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public long HandleInfo { get; set; }
        public IntPtr FileContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public int ResultCode { get; set; }
    }

    public class CBFSGetFileInfoEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public bool FileExists { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public long Size { get; set; }
        public long AllocationSize { get; set; }
        public long Attributes { get; set; }
        public int HardLinkCount { get; set; }
        public long FileId { get; set; }
        public int ResultCode { get; set; }
    }

    /// <summary>Directory listing: one entry per call, FileFound false when no entry is left.</summary>
    public class CBFSEnumerateDirectoryEventArgs : CbfsEnumerateDirectoryEventArgs { }

    /// <summary>The other capitalisation, used by the project's extension methods.</summary>
    public class CbfsEnumerateDirectoryEventArgs : EventArgs
    {
        public string DirectoryName { get; set; }
        public string Mask { get; set; }
        public bool Restart { get; set; }
        public IntPtr EnumerationContext { get; set; }
        public bool FileFound { get; set; }
        public string FileName { get; set; }
        public long Size { get; set; }
        public long AllocationSize { get; set; }
        public long Attributes { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public long FileId { get; set; }
        public int ResultCode { get; set; }
    }

    public class CBFSCloseDirectoryEnumerationEventArgs : EventArgs
    {
        public string DirectoryName { get; set; }
        public IntPtr EnumerationContext { get; set; }
        public int ResultCode { get; set; }
    }

    public class CBFSSetFileSizeEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public long Size { get; set; }
        public long HandleInfo { get; set; }
        public IntPtr FileContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public int ResultCode { get; set; }
    }

    public class CBFSSetFileAttributesEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public int Attributes { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public DateTime ChangeTime { get; set; }
        public long HandleInfo { get; set; }
        public IntPtr FileContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public int ResultCode { get; set; }
    }

    public class CBFSCanFileBeDeletedEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public IntPtr FileContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public bool CanBeDeleted { get; set; }
        public int ResultCode { get; set; }
    }

    public class CBFSDeleteFileEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public IntPtr FileContext { get; set; }
        public int ResultCode { get; set; }
    }

    public class CBFSRenameOrMoveFileEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public string NewFileName { get; set; }
        public IntPtr FileContext { get; set; }
        public int ResultCode { get; set; }
    }

    public class CBFSReadFileEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public long Position { get; set; }
        /// <summary>Unmanaged memory of at least BytesToRead bytes.</summary>
        public IntPtr Buffer { get; set; }
        public long BytesToRead { get; set; }
        public long BytesRead { get; set; }
        public IntPtr FileContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public int ResultCode { get; set; }
    }

    public class CBFSWriteFileEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public long Position { get; set; }
        /// <summary>Unmanaged memory holding BytesToWrite bytes.</summary>
        public IntPtr Buffer { get; set; }
        public long BytesToWrite { get; set; }
        public long BytesWritten { get; set; }
        public long HandleInfo { get; set; }
        public IntPtr FileContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public int ResultCode { get; set; }
    }
}

// Some handlers write the volume events' types as CBFSConnect.CBFSxxxEventArgs; the types of
// namespace callback.CBFSConnect derive from these, so both spellings bind.
namespace CBFSConnect
{
    public class CBFSMountEventArgs : EventArgs
    {
        public int ResultCode { get; set; }
    }

    public class CBFSUnmountEventArgs : EventArgs
    {
        public int ResultCode { get; set; }
    }

    public class CBFSGetVolumeSizeEventArgs : EventArgs
    {
        public long TotalSectors { get; set; }
        public long AvailableSectors { get; set; }
        public int ResultCode { get; set; }
    }

    public class CBFSGetVolumeLabelEventArgs : EventArgs
    {
        public string Buffer { get; set; }
        public int ResultCode { get; set; }
    }

    public class CBFSSetVolumeLabelEventArgs : EventArgs
    {
        public string Buffer { get; set; }
        public int ResultCode { get; set; }
    }

    public class CBFSGetVolumeIdEventArgs : EventArgs
    {
        public int VolumeId { get; set; }
        public int ResultCode { get; set; }
    }
}
