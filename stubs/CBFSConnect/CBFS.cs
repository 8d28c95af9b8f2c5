// Stand-in for the CBFS Connect virtual file system driver library (namespace callback.CBFSConnect).
// The driver is a device and is not served here: this plain stand-in has only the members the
// project's code uses. It keeps the storage/mount state the mount calls build, and Raise(...) fires
// an event as Windows would on a file call to the drive, so the drive's callbacks run under tests.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace callback.CBFSConnect
{
    public enum CBFSSerializeEvents
    {
        seOnMultipleThreads = 0
    }

    /// <summary>Win32 access rights, as the driver passes them in DesiredAccess.</summary>
    [Flags]
    public enum CBFileAccess
    {
        WriteData = 0x2,
        AppendData = 0x4,
        WriteEA = 0x10,
        ReadAttributes = 0x80,
        WriteAttributes = 0x100,
        ReadSecurity = 0x20000,
        Synchronize = 0x100000,
        WriteAny = WriteData | AppendData | WriteEA | WriteAttributes
    }

    /// <summary>Win32 file attributes and flags.</summary>
    [Flags]
    public enum CBFileAttributes
    {
        Directory = 0x10,
        DeleteOnClose = 0x04000000
    }

    public class CBFS
    {
        private readonly Dictionary<string, string> _config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _mountingPoints = new List<string>();

        public string RuntimeLicense { get; set; }
        public long Tag { get; set; }
        public bool SerializeAccess { get; set; }
        public bool FireAllOpenCloseEvents { get; set; }
        public bool MetadataCacheEnabled { get; set; }
        public bool UseShortFileNames { get; set; }
        public bool UseCaseSensitiveFileNames { get; set; }
        public bool UseAlternateDataStreams { get; set; }
        public bool NonExistentFilesCacheEnabled { get; set; }
        public bool UseFileIds { get; set; }
        public bool UseObjectIds { get; set; }
        public CBFSSerializeEvents SerializeEvents { get; set; }
        public long MaxFileSize { get; set; }

        // State built by the mount calls.
        public string ProductGuid { get; private set; }
        public bool StorageCreated { get; private set; }
        public bool Active { get; private set; }
        public IList<string> MountingPoints => _mountingPoints.AsReadOnly();

        public event EventHandler<CBFSMountEventArgs> OnMount;
        public event EventHandler<CBFSUnmountEventArgs> OnUnmount;
        public event EventHandler<CBFSGetVolumeSizeEventArgs> OnGetVolumeSize;
        public event EventHandler<CBFSGetVolumeLabelEventArgs> OnGetVolumeLabel;
        public event EventHandler<CBFSSetVolumeLabelEventArgs> OnSetVolumeLabel;
        public event EventHandler<CBFSGetVolumeIdEventArgs> OnGetVolumeId;
        public event EventHandler<CBFSCreateFileEventArgs> OnCreateFile;
        public event EventHandler<CBFSOpenFileEventArgs> OnOpenFile;
        public event EventHandler<CBFSCloseFileEventArgs> OnCloseFile;
        public event EventHandler<CBFSCleanupFileEventArgs> OnCleanupFile;
        public event EventHandler<CBFSGetFileInfoEventArgs> OnGetFileInfo;
        public event EventHandler<CBFSEnumerateDirectoryEventArgs> OnEnumerateDirectory;
        public event EventHandler<CBFSCloseDirectoryEnumerationEventArgs> OnCloseDirectoryEnumeration;
        public event EventHandler<CBFSSetAllocationSizeEventArgs> OnSetAllocationSize;
        public event EventHandler<CBFSSetFileSizeEventArgs> OnSetFileSize;
        public event EventHandler<CBFSSetFileAttributesEventArgs> OnSetFileAttributes;
        public event EventHandler<CBFSCanFileBeDeletedEventArgs> OnCanFileBeDeleted;
        public event EventHandler<CBFSDeleteFileEventArgs> OnDeleteFile;
        public event EventHandler<CBFSRenameOrMoveFileEventArgs> OnRenameOrMoveFile;
        public event EventHandler<CBFSReadFileEventArgs> OnReadFile;
        public event EventHandler<CBFSWriteFileEventArgs> OnWriteFile;

        /// <summary>"Name=Value" sets a setting and returns ""; "Name" returns its value.</summary>
        public string Config(string configurationString)
        {
            int eq = configurationString.IndexOf('=');
            if (eq < 0)
            {
                return _config.TryGetValue(configurationString.Trim(), out string value) ? value : "";
            }

            _config[configurationString.Substring(0, eq).Trim()] = configurationString.Substring(eq + 1).Trim();
            return "";
        }

        public void Initialize(string productGuid)
        {
            ProductGuid = productGuid;
        }

        public void CreateStorage()
        {
            if (ProductGuid == null) throw new InvalidOperationException("Initialize must be called before CreateStorage");
            StorageCreated = true;
        }

        public void DeleteStorage()
        {
            if (Active) UnmountMedia(true);
            StorageCreated = false;
        }

        /// <summary>
        /// In the library, timeout bounds how long the driver waits for event handlers. This stub
        /// ignores it.
        /// </summary>
        public void MountMedia(int timeout)
        {
            if (!StorageCreated) throw new InvalidOperationException("The storage is not created");
            Active = true;
            Raise(new CBFSMountEventArgs());
        }

        public void UnmountMedia(bool forceUnmount)
        {
            if (!Active) throw new InvalidOperationException("The media is not mounted");
            _mountingPoints.Clear();
            Active = false;
            Raise(new CBFSUnmountEventArgs());
        }

        /// <summary>
        /// The stub ignores flags and authenticationId and only records the name. In the library,
        /// flags choose the kind of mounting point that is created.
        /// </summary>
        public void AddMountingPoint(string mountingPoint, int flags, long authenticationId)
        {
            if (!Active) throw new InvalidOperationException("The media is not mounted");
            if (_mountingPoints.Exists(p => string.Equals(p, mountingPoint, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("The mounting point is in use: " + mountingPoint);
            _mountingPoints.Add(mountingPoint);
        }

        /// <summary>Removes the point named, or the one at index when no name is given.</summary>
        public void RemoveMountingPoint(int index, string mountingPoint, int flags, long authenticationId)
        {
            int at = string.IsNullOrEmpty(mountingPoint)
                ? index
                : _mountingPoints.FindIndex(p => string.Equals(p, mountingPoint, StringComparison.OrdinalIgnoreCase));
            if (at < 0 || at >= _mountingPoints.Count)
                throw new InvalidOperationException("No such mounting point: " + mountingPoint);
            _mountingPoints.RemoveAt(at);
        }

        public bool IsCBFSVolume(string volumeRoot)
        {
            string root = (volumeRoot ?? "").TrimEnd('\\', '/');
            return _mountingPoints.Exists(p => string.Equals(p.TrimEnd('\\', '/'), root, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Driver module state: 0 not installed ... 4 running. The stand-in is always running.</summary>
        public int GetDriverStatus(string productGuid, int module)
        {
            return 4;
        }

        /// <summary>Four 16-bit parts, highest first: the stand-in's own assembly version.</summary>
        public long GetModuleVersion(string productGuid, int module)
        {
            Version v = typeof(CBFS).Assembly.GetName().Version;
            return ((long)v.Major << 48) | ((long)v.Minor << 32) | ((long)v.Build << 16) | (long)v.Revision;
        }

        // File calls come from this process here.
        public int GetHandleCreatorProcessId(long handleInfo) => Process.GetCurrentProcess().Id;
        public string GetHandleCreatorProcessName(long handleInfo) => Process.GetCurrentProcess().ProcessName;
        public string GetOriginatorProcessName() => Process.GetCurrentProcess().ProcessName;

        /// <summary>
        /// The library resets the timeout of the event handler being run. This stub ignores timeout
        /// and only reports whether media is mounted.
        /// </summary>
        public bool ResetTimeout(int timeout) => Active;

        /// <summary>Windows tells Explorer of the change; the stand-in has nobody to tell.</summary>
        public bool NotifyDirectoryChange(string fileName, int action, string oldFileName, bool wait) => Active;

        /// <summary>Wildcard match, '*' any run of characters, '?' one character.</summary>
        public bool FileMatchesMask(string mask, string fileName, bool caseSensitive)
        {
            string pattern = "^" + Regex.Escape(mask ?? "*").Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(fileName ?? "", pattern, caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Fires the event whose arguments are given, as the driver does on a file call, and returns
        /// the arguments with what the handlers set (ResultCode, FileFound, BytesRead, ...).
        /// </summary>
        public T Raise<T>(T e) where T : EventArgs
        {
            switch ((object)e)
            {
                case CBFSMountEventArgs a: OnMount?.Invoke(this, a); break;
                case CBFSUnmountEventArgs a: OnUnmount?.Invoke(this, a); break;
                case CBFSGetVolumeSizeEventArgs a: OnGetVolumeSize?.Invoke(this, a); break;
                case CBFSGetVolumeLabelEventArgs a: OnGetVolumeLabel?.Invoke(this, a); break;
                case CBFSSetVolumeLabelEventArgs a: OnSetVolumeLabel?.Invoke(this, a); break;
                case CBFSGetVolumeIdEventArgs a: OnGetVolumeId?.Invoke(this, a); break;
                case CBFSCreateFileEventArgs a: OnCreateFile?.Invoke(this, a); break;
                case CBFSOpenFileEventArgs a: OnOpenFile?.Invoke(this, a); break;
                case CBFSCloseFileEventArgs a: OnCloseFile?.Invoke(this, a); break;
                case CBFSCleanupFileEventArgs a: OnCleanupFile?.Invoke(this, a); break;
                case CBFSGetFileInfoEventArgs a: OnGetFileInfo?.Invoke(this, a); break;
                case CBFSEnumerateDirectoryEventArgs a: OnEnumerateDirectory?.Invoke(this, a); break;
                case CBFSCloseDirectoryEnumerationEventArgs a: OnCloseDirectoryEnumeration?.Invoke(this, a); break;
                case CBFSSetAllocationSizeEventArgs a: OnSetAllocationSize?.Invoke(this, a); break;
                case CBFSSetFileSizeEventArgs a: OnSetFileSize?.Invoke(this, a); break;
                case CBFSSetFileAttributesEventArgs a: OnSetFileAttributes?.Invoke(this, a); break;
                case CBFSCanFileBeDeletedEventArgs a: OnCanFileBeDeleted?.Invoke(this, a); break;
                case CBFSDeleteFileEventArgs a: OnDeleteFile?.Invoke(this, a); break;
                case CBFSRenameOrMoveFileEventArgs a: OnRenameOrMoveFile?.Invoke(this, a); break;
                case CBFSReadFileEventArgs a: OnReadFile?.Invoke(this, a); break;
                case CBFSWriteFileEventArgs a: OnWriteFile?.Invoke(this, a); break;
                default: throw new ArgumentException("No event takes " + typeof(T).Name);
            }

            return e;
        }
    }
}
