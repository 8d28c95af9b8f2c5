/*
 * Maps command strings from shell menus to handlers that act on the selected explorer items and
 * call the server API client held by ExplorerRoot. ExecuteCommand is the single entry point: it
 * looks up the handler registered in the static constructor, runs it, and turns any exception into
 * an error dialog plus a log entry. Every handler uses only the first selected item. Handlers find
 * their target folder from the item's own path or by walking its parent chain. After creating
 * content they refresh the affected folder view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SoldaTo.NamespaceExtension.Items;
using NLog;

namespace SoldaTo.NamespaceExtension.Infrastructure
{
    static class CommandManager
    {
        public const string NewFolderCommand = "new-folder";
        public const string SaveCopyCommand = "save-copy";
        public const string ShareCommand = "share";
        public const string NewDocumentCommand = "new-office-docx";
        public const string NewSpreadsheetCommand = "new-office-xlsx";
        public const string NewPresentationCommand = "new-office-pptx";
        /// <summary>
        /// Keys are the command ids attached to menu entries; lookup uses the default
        /// case-sensitive string comparer.
        /// </summary>
        static Dictionary<string, Action<IExplorerItem[]>> _actions = new Dictionary<string, Action<IExplorerItem[]>>(); 

        /// <summary>
        /// Runs once, before the first access to the class, so the table is filled before any
        /// ExecuteCommand call; the "open" key must match the literal id MenuManager gives its Open
        /// Online entries.
        /// </summary>
        static CommandManager()
        {
            _actions["open"] = Open;
            _actions[SaveCopyCommand] = SaveCopy;
            _actions[ShareCommand] = Share;
            _actions[NewDocumentCommand] = CreateDocument;
            _actions[NewSpreadsheetCommand] = CreateSpreadsheet;
            _actions[NewPresentationCommand] = CreatePresentation;
        }

        /// <summary>
        /// Resolves the server folder and the role template for the first selected item, then asks
        /// the server to share it internally.
        /// </summary>
        static void Share(IExplorerItem[] explorerItems)
        {

            var explorerItem = explorerItems[0];
            var share = GetShare(explorerItem);
            string serverFolderpath;
           
            // Default template path; when the share sits under a share stack, the stack's full
            // name and a backslash are appended below.
            string roletemplate = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}\\::{9EEABDA1-F165-4097-AD59-70D7060D2581}\\";

            // With no share ancestor, the server folder is the first segment of the item's path,
            // e.g. "Srv/docs/a.txt" gives "Srv".
            if (share is ExplorerRoot)
            {
                int pos = explorerItem.Item.Info.FullName.IndexOf("/");
                serverFolderpath = explorerItem.Item.Info.FullName.Substring(0, pos);
            }
            else
            {
                serverFolderpath = share.Item.Info.FullName;

                // The share's parent folder is only a share stack in some trees; otherwise the
                // cast yields null and the template stays unchanged.
                var shareStack = ((LogicNP.EZNamespaceExtensions.NSEFolder)share).ParentFolder as ExplorerShareStack;                

                if (shareStack != null)
                {
                    roletemplate = roletemplate + shareStack.Item.Info.FullName + "\\";

                }
              
            }

            // A share tag beginning with a backslash is sent in place of the built template.
            if (share?.Item?.Tag?.StartsWith("\\") == true)
            {
                ExplorerRoot.ApiClient.ShareInternally(serverFolderpath, explorerItem.Item.Info.FullName, share.Item.Tag);
            }
            else
            {
                ExplorerRoot.ApiClient.ShareInternally(serverFolderpath, explorerItem.Item.Info.FullName, roletemplate);
            }
        }

        static void CreateDocument(IExplorerItem[] explorerItems)
        {
            NewOfficeFile(explorerItems, "docx");
        }

        static void CreateSpreadsheet(IExplorerItem[] explorerItems)
        {
            NewOfficeFile(explorerItems, "xlsx");
        }

        static void CreatePresentation(IExplorerItem[] explorerItems)
        {
            NewOfficeFile(explorerItems, "pptx");
        }

        /// <summary>
        /// The target folder comes from the selection: a folder or share uses its own path, a file uses its
        /// parent directory, the root uses the directory of its first child that has a full name.
        /// </summary>
        static void NewOfficeFile(IExplorerItem[] explorerItems, string extension)
        {
            // An empty selection creates nothing.
            if (explorerItems.Length == 0) return;

            var explorerItem = explorerItems[0];
            LogicNP.EZNamespaceExtensions.NSEFolder folder = null;
            string path = null;
            if (explorerItem is ExplorerFolder || explorerItem is ExplorerShare)
            {
                path = explorerItem.Item.Info.FullName;
                folder = (LogicNP.EZNamespaceExtensions.NSEFolder)explorerItem;
            }
            else if (explorerItem is ExplorerFile)
            {
                // Trace: "Srv/docs/a.docx" becomes "Srv\docs\a.docx", its directory "Srv\docs",
                // and finally "Srv/docs".
                path = System.IO.Path
                    .GetDirectoryName(explorerItem.Item.Info.FullName.Replace('/', '\\'))
                    .Replace('\\', '/');
                folder = (LogicNP.EZNamespaceExtensions.NSEFolder)explorerItem.Parent;
            }
            else if (explorerItem is ExplorerRoot)
            {
                // At the root, the target is the directory of the first child that has a non-empty
                // full name.
                IExplorerItem sharedFolder = ((LogicNP.EZNamespaceExtensions.NSEFolder)explorerItem).GetChildren(new LogicNP.EZNamespaceExtensions.GetChildrenEventArgs(LogicNP.EZNamespaceExtensions.ChildrenType.Folders | LogicNP.EZNamespaceExtensions.ChildrenType.NonFolders))
                    .OfType<IExplorerItem>().FirstOrDefault(child => !string.IsNullOrEmpty(child.Item?.Info?.FullName));
                if(!string.IsNullOrEmpty(sharedFolder?.Item?.Info?.FullName))
                {
                    path = System.IO.Path
                    .GetDirectoryName(sharedFolder.Item.Info.FullName.Replace('/', '\\'))
                    .Replace('\\', '/');
                folder = (LogicNP.EZNamespaceExtensions.NSEFolder)explorerItem;
                }
            }

            // A null or empty path skips the server call; e.g. a root child named "ShareA" has an
            // empty directory, so nothing is created.
            if (path?.Length > 0)
            {
                ExplorerRoot.ApiClient.CreateOfficeFile(path, extension);
                // Null-conditional because folder stays null when the item matched none of the
                // branches.
                folder?.RefreshView();
            }
        }

        static void SaveCopy(IExplorerItem[] explorerItems)
        {
            var explorerItem = explorerItems[0];
            // The copy name is chosen from the siblings listed now, before the server request.
            var copyName = GenerateCopyName(explorerItem);

            LogicNP.EZNamespaceExtensions.NSEFolder folder = ((LogicNP.EZNamespaceExtensions.NSEItem)explorerItem)
                .ParentFolder;

            // Uses the parent folder's full name, falling back to the directory of the item's own
            // path when the parent has no name.
            string folderPath = ((IExplorerItem)folder)?.Item?.Info?.FullName ??
                                System.IO.Path
                                    .GetDirectoryName(explorerItem.Item.Info.FullName.Replace('/', '\\'))
                                    .Replace('\\', '/');

            // Example: folder "Srv/docs" and copy name "a - Copy.docx" give "Srv/docs/a -
            // Copy.docx"; an empty folder path gives just the copy name.
            string targetPath = folderPath.Length > 0
                ? folderPath + "/" + copyName
                : copyName;

            ExplorerRoot.ApiClient.SaveCopy(explorerItem.Item.Info, targetPath);

            folder.RefreshView();
        }

        /// <summary>
        /// Builds "&lt;name&gt; - Copy&lt;extension&gt;" and, while a sibling has that name
        /// (case-insensitive), tries " (2)", " (3)" and so on. With Extension ".docx",
        /// "Report.docx" gives "Report - Copy.docx", then "Report - Copy (2).docx" if that is
        /// taken.
        /// </summary>
        static string GenerateCopyName(IExplorerItem explorerItem)
        {
            var neighbours = ((LogicNP.EZNamespaceExtensions.NSEItem)explorerItem).ParentFolder
                .GetChildren(new LogicNP.EZNamespaceExtensions.GetChildrenEventArgs(LogicNP.EZNamespaceExtensions.ChildrenType.Folders | LogicNP.EZNamespaceExtensions.ChildrenType.NonFolders)).OfType<IExplorerItem>();

            string nameTemplate = System.IO.Path.GetFileNameWithoutExtension(explorerItem.Item.Info.Name) + " - Copy";
            var extension = explorerItem.Item.Info.Extension;
            var copyName = nameTemplate + extension;

            int index = 2;
            while (neighbours.Any(s => s.Item.Info.Name.Equals(copyName, StringComparison.OrdinalIgnoreCase)))
            {
                copyName = $@"{nameTemplate} ({index++}){extension}";
            }

            return copyName;
        }

        static void Open(IExplorerItem[] files)
        {
            ExplorerRoot.ApiClient.OpenViewer(files[0].Item.Info);
        }

        /// <summary>
        /// Returns the item itself if it is a share; otherwise it walks up through Parent until it
        /// reaches a share or the root.
        /// </summary>
        static IExplorerItem GetShare(IExplorerItem explorerItem)
        {
            if (explorerItem is ExplorerShare) return explorerItem;

            var share = explorerItem.Parent;
            while (!(share is ExplorerShare) && !(share is ExplorerRoot)) share = share.Parent;

            return share;
        }

        /// <summary>
        /// Unknown commands are ignored silently.
        /// </summary>
        public static void ExecuteCommand(string command, IExplorerItem[] items)
        {
            if (_actions.ContainsKey(command))
            {
                try
                {
                    _actions[command](items);
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Access-denied failures get a dialog carrying only the exception message.
                    MessageBox.Show(ex.Message, "SoldaTo [restricted]", MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    LogManager.GetCurrentClassLogger().Error(ex);
                }
                catch (Exception ex)
                {
                    // Every other exception is reported as a connection problem, with the
                    // exception message appended.
                    MessageBox.Show("Unable to connect to SoldaTo, the Network or Server is Unavailable.\n" + ex.Message, "SoldaTo DLP Namespace Extension",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    LogManager.GetCurrentClassLogger().Error(ex);
                }
            }
        }
    }
}
