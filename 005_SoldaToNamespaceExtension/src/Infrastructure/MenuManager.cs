/*
 * Builds the shell context menu for a selection; each entry carries a command id that
 * CommandManager.ExecuteCommand later dispatches. With nothing selected, such as a click on the
 * folder background, only the Create submenu is added. With exactly one item selected, the entries
 * depend on its type and file properties. Selections of two or more items get no entries.
 */
using System;
using System.Drawing;
using System.Reflection;
using LogicNP.EZNamespaceExtensions;
using SoldaTo.NamespaceExtension.Items;


namespace SoldaTo.NamespaceExtension.Infrastructure
{
    static class MenuManager
    {
        /// <summary>
        /// Must be assigned before a single file's menu is built; ExtensionIsSupportedByViewer
        /// reads it with a plain substring test.
        /// </summary>
        public static string ViewerSupportedExtensions { get; set; }
        public static void ConfigureMenuItems(NSEItem item, GetMenuitemsEventArgs e)
        {

            if (e.Children.Length == 0)
            {
                AddBackgroundMenuItems(e);
            }
            else
            {
                AddChildrenMenuItems(e);
            }
        }

        static void AddChildrenMenuItems(GetMenuitemsEventArgs e)
        {
            if (e.Children.Length != 1) return;

            var explorerItem = e.Children[0] as IExplorerItem;

            // Save a Copy is offered only for Office files.
            if (explorerItem.Item.Info.IsFile && explorerItem.Item.IsOfficeFile)
            {
                   e.Menu.AddItem("Save a Copy", CommandManager.SaveCopyCommand, "Creates editable copy of the file");
            }

            // Shares and share stacks get no Share Internally entry; only files and folders do.
            if (explorerItem.Type == Services.FileSystemModel.ItemType.File || explorerItem.Type == Services.FileSystemModel.ItemType.Folder)
            {
                e.Menu.AddItem("Share Internally", CommandManager.ShareCommand, "Share internally");
            }

            if (explorerItem.Type == Services.FileSystemModel.ItemType.File)
            {
                // An Office file with a WOPI edit URL opens in Office 365 and takes precedence;
                // otherwise the viewer entry depends on the extension.
                if (explorerItem.Item.IsOfficeFile && !String.IsNullOrWhiteSpace(explorerItem.Item.Info.WopiEditUrl))
                {
                    SetMenuItemBitmap(e.Menu.AddItem("Open Online", "open", "File will be opened in Office 365"),
                        "office-365");
                }
                else if (ExtensionIsSupportedByViewer(explorerItem.Item.Extension))
                {
                    SetMenuItemBitmap(e.Menu.AddItem("Open Online", "open", "File will be opened in Viewer"), "mwd");
                }
            }
            else
            {
                // Folders, shares and share stacks get the same Create submenu as the background
                // menu.
                var item = e.Menu.AddItem("Create");
                item.HasSubMenu = true;

                item.SubMenu.AddItem("Document", CommandManager.NewDocumentCommand, "Create new Microsoft Word document");
                item.SubMenu.AddItem("Spreadsheet", CommandManager.NewSpreadsheetCommand, "Create new Microsoft Excel spreadsheet");
                item.SubMenu.AddItem("Presentation", CommandManager.NewPresentationCommand, "Create new Microsoft PowerPoint presentation");
            }
        }

        static void SetMenuItemBitmap(ShellMenuItem item, string iconName)
        {
            // The resource name is built from the namespace parts, e.g.
            // "SoldaTo.NamespaceExtension.Icons.mwd.ico"; a missing resource leaves a null stream
            // and Icon throws.
            Icon icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream($"{nameof(SoldaTo)}.{nameof(NamespaceExtension)}.Icons.{iconName}.ico"));
           var Icon_to_Bitmap = icon.ToBitmap();
           item.SetBitmap(Icon_to_Bitmap);
        }

        /// <summary>
        /// Lower-cases the extension and searches for it anywhere in the configured string.
        /// </summary>
        private static bool ExtensionIsSupportedByViewer(string extension)
        {
            return ViewerSupportedExtensions.Contains(extension.ToLower());
        }

        static void AddBackgroundMenuItems(GetMenuitemsEventArgs e)
        {
            var item = e.Menu.AddItem("Create");
            item.HasSubMenu = true;

            item.SubMenu.AddItem("Document", CommandManager.NewDocumentCommand, "Create new Microsoft Word document");
            item.SubMenu.AddItem("Spreadsheet", CommandManager.NewSpreadsheetCommand, "Create new Microsoft Excel spreadsheet");
            item.SubMenu.AddItem("Presentation", CommandManager.NewPresentationCommand, "Create new Microsoft PowerPoint presentation");
        }
    }
}
