// Stand-in for the LogicNP EZNamespaceExtensions library (namespace LogicNP.EZNamespaceExtensions),
// the library through which Explorer loads a namespace extension. Explorer is the host and does not
// run here: this plain stand-in has only the members the extension (005) and its example host use.
// Every member the extension overrides is virtual with a plain default body. What Explorer would
// supply on the items it asked for (ParentFolder, TargetFileOrFolder, a column's Index) is settable,
// so a host program can do Explorer's part. RegisterExtension writes the registry keys that place
// the extension's root in Explorer, from the root type's GUID and its GetNSETargetInfoEx.
using System;
using System.Collections;
using System.IO;
using Microsoft.Win32;

namespace LogicNP.EZNamespaceExtensions
{
    /// <summary>An item that Explorer shows: the extension derives files from it.</summary>
    public abstract class NSEItem
    {
        /// <summary>The folder whose GetChildren gave this item; null for the root.</summary>
        public NSEFolder ParentFolder { get; set; }

        public virtual string GetDisplayName() { return string.Empty; }
        public virtual string GetDisplayNameEx(DisplayNameFlags flags) { return GetDisplayName(); }
        public virtual NSEItemAttributes GetAttributes(NSEItemAttributes queriedAttributes) { return 0; }
        public virtual string GetInfoTip() { return string.Empty; }
        public virtual bool GetColumnValueEx(ref VARIANT value, ShellColumn column) { return false; }
        public virtual int[] GetXPTaskPaneColumnIndices() { return new int[0]; }
        public virtual int[] GetTileViewColumnIndices() { return new int[0]; }
        public virtual int[] GetPreviewDetailsColumnIndices() { return new int[0]; }

        public virtual int CompareTo(NSEItem otherItem, ShellColumn column)
        {
            return string.Compare(GetDisplayName(), otherItem.GetDisplayName(), StringComparison.CurrentCultureIgnoreCase);
        }

        public virtual void GetIconFileAndIndex(GetIconFileAndIndexEventArgs e) { }

        /// <summary>Writes what DeserializeChild of the parent reads back (the item's PIDL).</summary>
        public virtual void Serialize(BinaryWriter writer) { }

        public virtual bool IsValid() { return true; }
    }

    /// <summary>A folder that Explorer browses; the extension's root derives from it.</summary>
    public abstract class NSEFolder : NSEItem
    {
        /// <summary>The file-system path Explorer opened the extension through (a junction folder);
        /// empty when it is browsed from its place in the namespace.</summary>
        public string TargetFileOrFolder { get; set; } = string.Empty;

        /// <summary>The topmost folder above this one, or this folder itself.</summary>
        public NSEFolder RootFolder => ParentFolder == null ? this : ParentFolder.RootFolder;

        /// <summary>Counts the times the extension asked Explorer to show the folder anew.</summary>
        public int RefreshCount { get; private set; }

        public virtual NSETargetInfo[] GetNSETargetInfoEx() { return new NSETargetInfo[0]; }
        public virtual IEnumerable GetChildren(GetChildrenEventArgs e) { return new NSEItem[0]; }
        public virtual NSEItem DeserializeChild(BinaryReader reader) { return null; }
        public virtual NSEItem GetChildFromDisplayName(GetChildFromDisplayNameEventArgs e) { return null; }
        public virtual ShellColumn[] GetColumns() { return new ShellColumn[0]; }
        public virtual void GetMenuItems(GetMenuitemsEventArgs e) { }
        public virtual void OnExecuteMenuItem(ExecuteMenuitemsEventArgs e) { }
        public virtual bool OnOpen(ExecuteMenuitemsEventArgs e) { return false; }

        public void RefreshView()
        {
            RefreshCount++;
        }

        const string NameSpaceKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\NameSpace\";

        static string ClsidKey(Type type)
        {
            return @"Software\Classes\CLSID\{" + type.GUID.ToString().ToUpperInvariant() + "}";
        }

        /// <summary>Registers the root type (run from its ComRegisterFunction): the class's name,
        /// info tip, icon and attributes, and its place under This PC.</summary>
        public static void RegisterExtension(Type type)
        {
            var root = (NSEFolder)Activator.CreateInstance(type);
            foreach (var target in root.GetNSETargetInfoEx())
            {
                using (var key = Registry.LocalMachine.CreateSubKey(ClsidKey(type)))
                {
                    key.SetValue("", target.Name);
                    key.SetValue("InfoTip", target.InfoTip ?? "");
                    using (var icon = key.CreateSubKey("DefaultIcon"))
                        icon.SetValue("", target.IconFile + "," + target.IconIndex);
                    using (var folder = key.CreateSubKey("ShellFolder"))
                        folder.SetValue("Attributes", unchecked((int)target.Attributes));
                }
                using (var key = Registry.LocalMachine.CreateSubKey(NameSpaceKey + "{" + type.GUID.ToString().ToUpperInvariant() + "}"))
                    key.SetValue("", target.Name);
            }
        }

        public static void UnregisterExtension(Type type)
        {
            Registry.LocalMachine.DeleteSubKeyTree(ClsidKey(type), false);
            Registry.LocalMachine.DeleteSubKeyTree(NameSpaceKey + "{" + type.GUID.ToString().ToUpperInvariant() + "}", false);
        }
    }

    /// <summary>Where the extension's root shows in Explorer, with its name and icon.</summary>
    public class NSETargetInfo
    {
        public NSETargetInfo(string name, NSETarget target, NSEItemAttributes attributes)
        {
            Name = name;
            Target = target;
            Attributes = attributes;
        }

        public string Name { get; }
        public NSETarget Target { get; }
        public NSEItemAttributes Attributes { get; }
        public string IconFile { get; set; }
        public int IconIndex { get; set; }
        public string InfoTip { get; set; }
    }
}
