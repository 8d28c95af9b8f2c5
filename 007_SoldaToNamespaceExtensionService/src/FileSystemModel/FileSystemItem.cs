/*
 * Describes one entry the namespace shows (a share, share stack, folder or file) by its
 * FileSystemInfoEx, a kind, an optional tag and the names of its child entries. Shares are built
 * from a bare path, while server listings wrap an existing info object.
 */
using System;
using System.IO;
using System.Linq;
using SoldaTo.Client.Windows.Desktop.Models;
using SoldaTo.Client.Windows.Desktop.ElleVio.Utilities;

namespace SoldaTo.NamespaceExtension.Services.FileSystemModel
{
    public class FileSystemItem
    {
        private readonly string[] _children;

        /// <summary>
        /// For a Share the full name gets a trailing backslash and the name keeps the bare path, so
        /// "Finance" gives FullName "Finance\" and Name "Finance".
        /// </summary>
        public FileSystemItem(string path, ItemType type = ItemType.Share, string tag = null, string[] children = null)
        {
            Info = new FileSystemInfoEx();
            Info.FullName = type == ItemType.Share ? path + "\\" : path;
            Info.Name = path;
            Type = type;
            Tag = tag;
            // Null children become an empty array, so Children never returns null.
            _children = children ?? new string[0];
        }

        public FileSystemItem(FileSystemInfoEx info, ItemType? type = null, string tag = null, string[] children = null)
        {
            Info = info;
            // With no type given, the info's IsFolder flag picks Folder or File.
            Type = type ?? (info.IsFolder ? ItemType.Folder : ItemType.File);
            Tag = tag;
            _children = children ?? new string[0];
        }

        /// <summary>
        /// The extension comes from Name, not FullName, and is lowercased before the lookup; a name
        /// without an extension is never an Office file.
        /// </summary>
        public bool IsOfficeFile => Extension.Length > 0 && MwdConstants.OfficeFileExtensions.Contains(Extension.ToLowerInvariant());
        public string Extension
        {
            get
            {
            return Path.GetExtension(Info.Name);
            }
        }

        public ItemType Type { get; set; }
        public string Tag { get; set; }
        public FileSystemInfoEx Info { get; set; }

        public string[] Children => _children;
    }
}
