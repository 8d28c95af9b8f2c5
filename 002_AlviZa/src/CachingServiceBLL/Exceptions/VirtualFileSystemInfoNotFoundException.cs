/*
 * Exception signalling that a named virtual file system entry is missing from the cache, with a
 * factory that builds its message from the file name.
 */
using System;


namespace AlviZa.CachingServiceBLL.Exceptions
{
    public class VirtualFileSystemInfoNotFoundException : Exception
    {
        #region constructors

        public VirtualFileSystemInfoNotFoundException(string message) : base(message)
        {}

        public VirtualFileSystemInfoNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {}

        public static VirtualFileSystemInfoNotFoundException Create(string fileName)
        {
            // A null fileName concatenates as empty text, and no inner exception is attached.
            return new VirtualFileSystemInfoNotFoundException("VirtualFileSystemInfo " + fileName + " is not found in cache", null);
        }

        #endregion constructors
    }
}
