using System;
using System.Xml.Serialization;

namespace SoldaTo.Client.Windows.Desktop.BLL.VirtualDrive
{
    /// <summary>
    /// Read-only wrapper over the model type; a null model is replaced by an empty one, so property
    /// reads never meet a null model.
    /// </summary>
    [XmlType(Namespace = "VirtualDrive")]
    public class FileSystemInfoEx
    {
        private Models.FileSystemInfoEx i;

        public FileSystemInfoEx()
        {
            i = new Models.FileSystemInfoEx();
        }

        public FileSystemInfoEx(Models.FileSystemInfoEx i)
        {
            if (i != null)
            {
                this.i = i;
            }

            else
            {
                this.i = new Models.FileSystemInfoEx();
            }
        }
        public void SetLength(Int64 length)
        {
            i.Length = length;
        }

        public void SetFileAttributes(System.IO.FileAttributes fileAttributes)
        {
            i.Attributes = fileAttributes;
        }


        /// <summary>
        /// Always true, whatever the model holds.
        /// </summary>
        public bool Exists
        {
            get
            {
                return true;
            }
        }

        //
        // Summary:
        //     Gets the name of the file or directory represented by the current file system
        //     object.
        //
        // Returns:
        //     A System.String that represents the name of the file or directory, represented
        //     by the current System.IO.FileSystemInfo object.
        public string Name
        {
            get
            {
                return i.Name;
            }
        }
        //
        // Summary:
        //     Gets the creation time, in coordinated universal time (UTC), of the current
        //     file or directory.
        //
        // Returns:
        //     Date and time of the current System.IO.FileSystemInfo object expressed as the
        //     coordinated universal time (UTC).
        public DateTime CreationTimeUtc {
             get {
                return i.CreationTimeUtc;
             }
        }

        //
        // Summary:
        //     Gets the time the current file or directory was last accessed, in coordinated
        //     universal time (UTC).
        //
        // Returns:
        //     Date and time that the current object was last accessed expressed as the coordinated
        //     universal time (UTC).
        public DateTime LastAccessTimeUtc { get { return i.LastWriteTimeUtc; } }
        //
        // Summary:
        //     Gets the time when the current file or directory was last written to in coordinated
        //     universal time (UTC).
        //
        // Returns:
        //     Date and time that the current System.IO.FileSystemInfo object was last written
        //     expressed as the coordinated universal time (UTC).
        public DateTime LastWriteTimeUtc { get { return i.LastWriteTimeUtc; } }

        /// <summary>
        /// Folders always report only Directory, and any attributes set on them are ignored.
        /// </summary>
        public System.IO.FileAttributes Attributes
        {
            get
            {
                if (!i.IsFolder)
                {
                    return i.Attributes;
                }
                else
                {
                    return System.IO.FileAttributes.Directory;
                }
            }
        }

        public Int64 Length
        {
            get
            {
                return i.Length;
            }
        }

        /// <summary>
        /// The model stores the path URL-encoded; it is decoded on every read.
        /// </summary>
        public string FullPathReal
        {
            get
            {
                return UrlUtility.UrlDecode(i.FullPathReal);
            }
        }

        public string ProviderType
        {
            get
            {
                return i.ProviderType;
            }
        }

        public static FileSystemInfoEx ToFileSystemInfoEx(Models.FileSystemInfoEx i)
        {
            return new FileSystemInfoEx(i);
        }
    }
}
