// Stand-in for the LogicNP EZNamespaceExtensions library (see NSEItem.cs): the arguments Explorer
// hands the extension's folders, its menus, columns and values. Only the members the extension and
// its example host use.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace LogicNP.EZNamespaceExtensions
{
    public class GetChildrenEventArgs : EventArgs
    {
        public GetChildrenEventArgs(LogicNP.EZNamespaceExtensions.ChildrenType childrenType)
        {
            ChildrenType = (NSEItemChildrenType)childrenType;
        }

        public NSEItemChildrenType ChildrenType { get; }
    }

    public class GetChildFromDisplayNameEventArgs : EventArgs
    {
    }

    public class GetIconFileAndIndexEventArgs : EventArgs
    {
        public IconExtractMode IconExtractMode { get; set; }
        public string IconFile { get; set; }
        /// <summary>A negative value is a resource id in IconFile, not a position.</summary>
        public int IconIndex { get; set; }
    }

    /// <summary>Asks a folder for the context-menu items of its selected children (none: the
    /// folder's background).</summary>
    public class GetMenuitemsEventArgs : EventArgs
    {
        public GetMenuitemsEventArgs(NSEItem[] children)
        {
            Children = children;
        }

        public NSEItem[] Children { get; }
        public ShellMenu Menu { get; } = new ShellMenu();
    }

    /// <summary>A menu item was chosen (or the selection opened) on the selected children.</summary>
    public class ExecuteMenuitemsEventArgs : EventArgs
    {
        public ExecuteMenuitemsEventArgs(ShellMenuItem menuItem, NSEItem[] children)
        {
            MenuItem = menuItem;
            Children = children;
        }

        public NSEItem[] Children { get; }
        public ShellMenuItem MenuItem { get; }
    }

    public class ShellMenu
    {
        public List<ShellMenuItem> Items { get; } = new List<ShellMenuItem>();

        public ShellMenuItem AddItem(string text)
        {
            return AddItem(text, null, null);
        }

        public ShellMenuItem AddItem(string text, string verb, string helpText)
        {
            var item = new ShellMenuItem(text, verb);
            Items.Add(item);
            return item;
        }
    }

    public class ShellMenuItem
    {
        ShellMenu _subMenu;

        public ShellMenuItem(string text, string verb)
        {
            Text = text;
            Verb = verb;
        }

        public string Text { get; }
        public string Verb { get; }
        public bool HasSubMenu { get; set; }
        public ShellMenu SubMenu => HasSubMenu ? _subMenu ?? (_subMenu = new ShellMenu()) : null;
        public Bitmap Bitmap { get; private set; }

        public void SetBitmap(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }
    }

    /// <summary>A column of Explorer's details view; Index is its place in the folder's
    /// GetColumns.</summary>
    public class ShellColumn
    {
        public ShellColumn(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public int Index { get; set; }
        public int Width { get; set; }
        public Guid FormatIdentifier { get; set; }
        public int PropertyIdentifier { get; set; }
    }

    /// <summary>A cell's value, as the extension hands it to Explorer.</summary>
    public struct VARIANT
    {
        public object Value { get; private set; }

        public void SetValue(string value)
        {
            Value = value;
        }
    }
}
