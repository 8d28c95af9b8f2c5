// Example host of the namespace extension (005): it does Explorer's part and no more. The desktop
// client's login comes first, as the client does it: MwdServer logs in to the server, and the login
// protocol (named events, "SoldaTo DLP" memory-mapped file) keeps the session for the extension, in
// this same process since Mono keeps named maps process-local. Then it creates ExplorerRoot and asks
// it, as Explorer would, for its children, columns and values, icons and menus, and runs its verbs.
// Start: mono ExplorerHost.exe SERVER_URL USER PASSWORD  (a server replacement must be running)
using System;
using System.IO;
using System.Linq;
using LogicNP.EZNamespaceExtensions;
using SoldaTo.Client.Windows.Desktop.BLL;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.AppMessages;
using SoldaTo.NamespaceExtension.Items;

namespace SoldaTo.Examples.ExplorerHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: ExplorerHost.exe SERVER_URL USER PASSWORD");
                return 2;
            }
            // The desktop client's part: log in and hand the session on.
            var mwd = new MwdServer(args[0], false, null);
            var user = mwd.Login(args[1], args[2], "1.0.0.0", false).Result;
            if (string.IsNullOrEmpty(user.SessionId))
            {
                Console.Error.WriteLine("login failed: " + user.ErrorMessage);
                return 1;
            }
            DlpLoginProtocol protocol = null;
            protocol = new DlpLoginProtocol(openExplorer => protocol.LoggedIn(mwd));
            protocol.LoggedIn(mwd);

            // Explorer's part.
            var root = new ExplorerRoot();
            var target = root.GetNSETargetInfoEx().Single();
            Console.WriteLine($"{target.Name}: {target.InfoTip}");
            Browse(root, "  ");

            var share = Children(root).OfType<NSEFolder>().First(f => !(f.GetDisplayName().Contains("(")));
            var files = Children(share).Where(i => !(i is NSEFolder)).ToArray();
            Console.WriteLine("Menu of the background of " + share.GetDisplayName() + ":");
            PrintMenu(Menu(share), "  ");
            foreach (var file in files)
            {
                Console.WriteLine("Menu of " + file.GetDisplayName() + ":");
                PrintMenu(Menu(share, file), "  ");
            }

            var office = files.FirstOrDefault(f => Menu(share, f).Items.Any(m => m.Verb == "save-copy"));
            if (office != null) Run("Save a Copy of " + office.GetDisplayName(), () => Execute(share, "save-copy", office));
            Run("Create > Document in " + share.GetDisplayName(), () => Execute(share, "new-office-docx"));
            var viewable = files.FirstOrDefault(f => Menu(share, f).Items.Any(m => m.Verb == "open"));
            if (viewable != null) Run("Open Online " + viewable.GetDisplayName(), () => share.OnOpen(new ExecuteMenuitemsEventArgs(null, new[] { viewable })));
            if (files.Length > 0) Run("Share Internally " + files[0].GetDisplayName(), () => Execute(share, "share", files[0]));

            Console.WriteLine(share.GetDisplayName() + " now (views refreshed: " + share.RefreshCount + "):");
            Browse(share, "  ");
            return 0;
        }

        /// <summary>What Explorer does: asks for the children, keeps each as the bytes it serialized (its PIDL) and gets it back from the parent.</summary>
        public static NSEItem[] Children(NSEFolder folder)
        {
            return folder.GetChildren(new GetChildrenEventArgs(ChildrenType.Folders | ChildrenType.NonFolders)).Cast<NSEItem>().Select(item =>
            {
                var pidl = new MemoryStream();
                item.Serialize(new BinaryWriter(pidl));
                pidl.Position = 0;
                var copy = pidl.Length > 0 ? folder.DeserializeChild(new BinaryReader(pidl)) : item;
                copy.ParentFolder = folder;
                return copy;
            }).ToArray();
        }

        static void Browse(NSEFolder folder, string indent)
        {
            var columns = folder.GetColumns();
            for (int i = 0; i < columns.Length; i++) columns[i].Index = i;
            Console.WriteLine(indent + string.Join(" | ", columns.Select(c => c.Name)));
            foreach (var item in Children(folder))
            {
                var cells = columns.Select(c =>
                {
                    var value = new VARIANT();
                    return item.GetColumnValueEx(ref value, c) ? value.Value : "";
                });
                var icon = new GetIconFileAndIndexEventArgs();
                item.GetIconFileAndIndex(icon);
                Console.WriteLine($"{indent}{string.Join(" | ", cells)}   (icon: {icon.IconExtractMode} {Path.GetFileName(icon.IconFile)} {icon.IconIndex})");
                if (item is NSEFolder sub && indent.Length < 6) Browse(sub, indent + "  ");
            }
        }

        static ShellMenu Menu(NSEFolder folder, params NSEItem[] selection)
        {
            var e = new GetMenuitemsEventArgs(selection);
            folder.GetMenuItems(e);
            return e.Menu;
        }

        static void PrintMenu(ShellMenu menu, string indent)
        {
            foreach (var item in menu.Items)
            {
                Console.WriteLine($"{indent}{item.Text}{(item.Verb == null ? "" : " [" + item.Verb + "]")}");
                if (item.HasSubMenu) PrintMenu(item.SubMenu, indent + "  ");
            }
        }

        static void Execute(NSEFolder folder, string verb, params NSEItem[] selection)
        {
            folder.OnExecuteMenuItem(new ExecuteMenuitemsEventArgs(new ShellMenuItem(verb, verb), selection));
        }

        static void Run(string what, Action verb)
        {
            Console.WriteLine(what);
            try
            {
                verb();
            }
            catch (Exception e)
            {
                // The extension's message boxes and the desktop client's windows (WPF) need Windows: here they throw.
                Console.WriteLine("  not shown here: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
