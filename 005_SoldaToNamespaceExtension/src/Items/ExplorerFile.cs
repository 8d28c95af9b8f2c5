/*
 * Represents one remote file as a shell item, taking its name, info tip, attributes and column
 * values from the wrapped FileSystemItem. Files sort after folders, and by name within the Name
 * column. Icons for Office and Visio types come from the executing assembly's own resources when
 * the registry has no icon for that extension, and from the system image list otherwise. The
 * extension-to-icon map is read once in the static constructor and shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using LogicNP.EZNamespaceExtensions;
using SoldaTo.NamespaceExtension.Infrastructure;
using SoldaTo.NamespaceExtension.Services.FileSystemModel;
using static System.IO.Path;
using static LogicNP.EZNamespaceExtensions.DisplayNameFlags;
using static SoldaTo.NamespaceExtension.Infrastructure.ItemSerializer;

using StringComparison = System.StringComparison;

namespace SoldaTo.NamespaceExtension.Items
{
    class ExplorerFile : NSEItem, IExplorerItem
    {
        static ExplorerFile()
        {
            // Runs once before the first ExplorerFile is used, so the registry is scanned only
            // once per AppDomain.
            GetRegisteredIcons();
        }

        public ExplorerFile( FileSystemItem file )
        {
            _file = file;
        }

        public override bool GetColumnValueEx(ref VARIANT value, ShellColumn column)
        {
            return ColumnManager.GetColumnValue(ref value, column, _file);
        }

        public override void Serialize(BinaryWriter writer)
        {
            writer.Serialize(this);
        }

        public override string GetDisplayName()
        {
            return Item.Info.Name;
        }

        public override NSEItemAttributes GetAttributes(NSEItemAttributes queriedAttributes)
        {
            // Every file reports copy, move, rename and delete, plus its mapped file attributes.
            var attrs = NSEItemAttributes.SFGAO_CANCOPY |
                         NSEItemAttributes.SFGAO_CANMOVE |
                         NSEItemAttributes.SFGAO_CANRENAME |
                         NSEItemAttributes.SFGAO_CANDELETE;

            var fileAttrs = ExtensionUtils.ConvertFileAttributes(Item.Info.Attributes);

            return attrs | fileAttrs;
        }

        public override string GetInfoTip()
        {
            return Item.Info.FullName;
        }

        public override int[] GetXPTaskPaneColumnIndices()
        {
            // A one-element array, i.e. only column 0.
            return new int[1];
        }

        public override int[] GetTileViewColumnIndices()
        {
            return new[] { 1, 2 };
        }

        public override int[] GetPreviewDetailsColumnIndices()
        {
            return new[] { 0, 1, 2, 3 };
        }

        public override int CompareTo(NSEItem otherItem, ShellColumn column)
        {
            // A file always sorts after a folder, matching ExplorerFolder returning -1 against a
            // file.
            var ef = otherItem as ExplorerFolder;
            if (ef != null) 
                return 1;

            // Only the Name column is compared, ordinally and ignoring case; every other column
            // treats items as equal.
            switch (column.Index)
            {
            case 0: // Name
                return string.Compare(GetDisplayName(), otherItem.GetDisplayName(), StringComparison.OrdinalIgnoreCase);
            default:
                return 0;
            }
        }

        public override void GetIconFileAndIndex(GetIconFileAndIndexEventArgs e)
        {
            // Brackets are removed before taking the extension, e.g. "Budget[2].XLSX" → ".xlsx".
            var ext = GetExtension(Item.Info.Name.Replace("[", "").Replace("]", "")).ToLower();
            // Own icons are used only when the registry has no DefaultIcon for the extension.
            if (!_registeredIcons.ContainsKey(ext) && (Item.Info.IsOfficeFile() || ext == ".vsd" || ext == ".vsdx"))
            {
                e.IconExtractMode = IconExtractMode.File;
                e.IconFile = Assembly.GetExecutingAssembly().Location;

                // The prefix picks the embedded icon: ".xlsx" gives 2, ".pptx" 3, ".vsdx" 4, and
                // other Office types such as ".docx" 5.
                if (ext.StartsWith(".xls"))
                {
                    e.IconIndex = 2;
                }
                else if (ext.StartsWith(".ppt"))
                {
                    e.IconIndex = 3;
                }
                else if (ext.StartsWith(".vsd"))
                {
                    e.IconIndex = 4;
                }
                else
                {
                    e.IconIndex = 5;
                } 
            }
			else
            {
                e.IconExtractMode = IconExtractMode.System;
                e.IconIndex = Utils.GetSystemIconIndexFromExtension(ext, GetSystemIconIndexFlags.None);
            }
        }

        public override bool IsValid()
        {
            return true;
        }

        public override string GetDisplayNameEx(DisplayNameFlags flags)
        {
            // For parsing, the bare file name is returned, not the full path.
            return (flags & SIGDN_FORPARSING) != 0
                       ? Item.Info.Name
                       : base.GetDisplayNameEx(flags);
        }

        private static void GetRegisteredIcons()
        {
            try
            {
                _registeredIcons = ExtensionUtils.GetTypeDefaultIcons();
            }
            catch (Exception)
            {
                // If the registry cannot be read, the map is empty, so every Office or Visio file
                // gets an embedded icon.
                _registeredIcons = new Dictionary<string, string>();
            }
        }

        public ItemType Type
        {
            get { return ItemType.File; }
        }

        public FileSystemItem Item
        {
            get { return _file; }
        }

        public IExplorerItem Parent
        {
            // The cast requires the shell parent folder to implement IExplorerItem.
            get { return (IExplorerItem)ParentFolder; }
        }

        private static Dictionary<string, string> _registeredIcons;

        private readonly FileSystemItem _file;
    }
}
