using System;
using System.Collections.Generic;
using AlviZa.VirtualDriveBLL.Types;

namespace AlviZa.CachingServiceBLL
{
    public class CacheValue
    {
        /// <summary>
        /// List of contents of a directory.
        /// </summary>
        private List<VirtualFileSystemInfo> _directoryContents;

        /// <summary>
        /// Enforces to re-enumerate the content even if the cache entry is valid.
        /// </summary>
        private bool _enforceReEnumeration;

        /// <summary>
        /// Time of last directory enumeration.
        /// </summary>
        private DateTime _lastDirectoryEnumeration;

        /// <summary>
        /// Gets or sets a list of contents of a directory.
        /// </summary>
        public List<VirtualFileSystemInfo> DirectoryContents { get => _directoryContents; set => _directoryContents = value; }

        /// <summary>
        /// Gets or sets a flag to enforce re-enumeration of the contents even if 
        /// the cache entry is valid.
        /// </summary>
        public bool EnforceReEnumeration { get => _enforceReEnumeration; set => _enforceReEnumeration = value; }

        /// <summary>
        /// Gets or sets last directory enumeration time.
        /// </summary>
        public DateTime LastDirectoryEnumeration { get => _lastDirectoryEnumeration; set => _lastDirectoryEnumeration = value; }

        public CacheValue()
        {
            _directoryContents = new List<VirtualFileSystemInfo>();
            // An empty entry is stamped a day in the past so it reads as stale and forces
            // enumeration.
            _lastDirectoryEnumeration = DateTime.Now.AddDays(-1);
        }

        public CacheValue(List<VirtualFileSystemInfo> directoryContents)
        {
            _directoryContents = directoryContents;
            // Filled contents are stamped with local time, so age checks against this value must
            // also use local time.
            _lastDirectoryEnumeration = DateTime.Now; 
        }
    }
}
