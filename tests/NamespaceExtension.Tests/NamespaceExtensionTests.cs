/*
 * Tests the namespace extension as Explorer calls it: listing children, reading columns and icons,
 * building menus and running verbs. Each test uses its own server after the desktop client's
 * login. The Explorer fixture applies the test's settings, creates the share folders on disk,
 * drops the extension's static client and empties the process-wide memory cache, logs in through
 * the shared login protocol and only then builds the root. The helpers Child, Cell, Menu and
 * Execute wrap the event-argument calls Explorer would make. Children is the host program's own
 * listing, imported with using static.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Caching;
using System.Runtime.InteropServices;
using LogicNP.EZNamespaceExtensions;
using Microsoft.Win32;
using SoldaTo.Client.Windows.Desktop.BLL;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.AppMessages;
using SoldaTo.NamespaceExtension.Items;
using SoldaTo.Stubs.Server;
using static SoldaTo.Examples.ExplorerHost.Program;
using Xunit;

namespace SoldaTo.Tests
{
    /// <summary>
    /// The namespace extension (005 over 007) as Explorer drives it, after the desktop client's login
    /// to the server replacement: the session handed on by the login protocol in this process.
    /// </summary>
    public class NamespaceExtensionTests
    {
        /// <summary>The desktop client's side of the login protocol: one per process, as in the client.</summary>
        private static readonly DlpLoginProtocol Protocol = new DlpLoginProtocol(openExplorer => { });

        /// <summary>A server with the restricted share "Share", the desktop client logged in, and Explorer's root.</summary>
        private sealed class Explorer : IDisposable
        {
            /// <summary>
            /// Started as a field initializer, so the server runs before the constructor applies
            /// the test's settings. Dispose stops it.
            /// </summary>
            public TestServer Server { get; } = TestServer.Start();
            public MwdServer Mwd { get; private set; }
            public ExplorerRoot Root { get; private set; }

            /// <summary>
            /// The callback runs before the folders are created and before login, so any shares it
            /// adds get folders and are already configured when the session starts.
            /// </summary>
            public Explorer(Action<ServerSettings> settings = null)
            {
                settings?.Invoke(Server.Settings);
                foreach (var share in Server.Settings.Shares)
                {
                    // Creates the folder for every configured share under RootFolder, including
                    // shares added by the callback, so none of them is missing on disk.
                    Directory.CreateDirectory(Path.Combine(Server.RootFolder, share.SharePath));
                }
                // The previous test's client is dropped, as the desktop client's logout signal makes the extension
                // do; Mono loses that signal (a manual-reset event set and reset at once), so it is done here.
                typeof(ExplorerRoot).GetProperty(nameof(ExplorerRoot.ApiClient)).SetValue(null, null);
                // The default cache is shared by the whole process. Emptying it keeps listings
                // cached against the previous test's server from being reused.
                foreach (var entry in MemoryCache.Default.ToList())
                {
                    MemoryCache.Default.Remove(entry.Key);
                }
                // The login is handed to the protocol before the root is built, so the root starts
                // with a session already available.
                LogIn();
                Root = new ExplorerRoot();
            }

            public void LogIn()
            {
                // Each call makes a new facade and session and passes it to the protocol. The
                // expired-session test relies on this to give the extension a new client.
                Mwd = new MwdServer(Server.BaseUrl, false, null);
                Assert.False(string.IsNullOrEmpty(Mwd.Login(Server.UserName, Server.Password, "1.0.0.0", false).Result.SessionId));
                Protocol.LoggedIn(Mwd);
            }

            /// <summary>
            /// The path includes the share name, for example "Share/Docs/a.txt". Missing parent
            /// folders are created, and the local path is returned.
            /// </summary>
            public string File(string path, string text = "x")
            {
                string local = Path.Combine(Server.RootFolder, path);
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                System.IO.File.WriteAllText(local, text);
                return local;
            }

            /// <summary>
            /// Checks the disk directly, so a result is confirmed without asking the extension or
            /// the facade.
            /// </summary>
            public bool OnServer(string path) => System.IO.File.Exists(Path.Combine(Server.RootFolder, path));

            /// <summary>
            /// Only the server is disposed. The static client and the cache are cleared by the next
            /// fixture's constructor.
            /// </summary>
            public void Dispose() => Server.Dispose();
        }

        /// <summary>
        /// Single throws unless exactly one child has that display name. The cast throws if that
        /// child is not a T.
        /// </summary>
        private static T Child<T>(NSEFolder folder, string name) where T : NSEItem
        {
            return (T)Children(folder).Single(c => c.GetDisplayName() == name);
        }

        /// <summary>
        /// Finds the column by name and returns null when the item reports no value for it, as for
        /// a folder's size.
        /// </summary>
        private static string Cell(NSEFolder folder, NSEItem item, string column)
        {
            var columns = folder.GetColumns();
            var value = new VARIANT();
            return item.GetColumnValueEx(ref value, columns.Single(c => c.Name == column)) ? (string)value.Value : null;
        }

        /// <summary>
        /// Empty selection gives the background menu. Submenus are flattened by one level, so
        /// nested verbs such as the office ones are found.
        /// </summary>
        private static string[] Menu(NSEFolder folder, params NSEItem[] selection)
        {
            var e = new GetMenuitemsEventArgs(selection);
            folder.GetMenuItems(e);
            return e.Menu.Items.SelectMany(i => i.HasSubMenu ? i.SubMenu.Items.ToArray() : new[] { i }).Select(i => i.Verb).ToArray();
        }

        private static void Execute(NSEFolder folder, string verb, params NSEItem[] selection)
        {
            // The verb also serves as the item's text. Only the verb is needed to pick the action.
            folder.OnExecuteMenuItem(new ExecuteMenuitemsEventArgs(new ShellMenuItem(verb, verb), selection));
        }

        [Fact]
        public void Root_ListsTheRestrictedShares_AGroupShowsItsShares()
        {
            using (var explorer = new Explorer(s =>
            {
                s.Shares.Add(new ShareSettings { SharePath = "Open", DriveLetter = "O", DownloadEnabled = true });
                s.Shares.Add(new ShareSettings { SharePath = "Team", DriveLetter = "T", AllowedPaths = new[] { "Share", "Open" } });
            }))
            {
                explorer.File(@"Share/a.txt");

                // Team allows both Share and Open, yet the root shows only Share and the group,
                // and the group below shows only Share.
                var shares = Children(explorer.Root);
                var team = (NSEFolder)shares.Single(s => s.GetDisplayName() == "Team (T)");

                // A group is shown with its drive letter in parentheses, while the plain share
                // shows its bare path.
                Assert.Equal(new[] { "Share", "Team (T)" }, shares.Select(s => s.GetDisplayName()));
                Assert.Equal(new[] { "Share", "Share Group" }, shares.Select(s => Cell(explorer.Root, s, "Type")));
                var grouped = (NSEFolder)Assert.Single(Children(team));
                Assert.Equal("Share", grouped.GetDisplayName());
                Assert.Equal("a.txt", Assert.Single(Children(grouped)).GetDisplayName());
            }
        }

        [Fact]
        public void Share_FolderFirst_ColumnsAndIcons()
        {
            using (var explorer = new Explorer())
            {
                var modified = new DateTime(2024, 5, 1, 12, 30, 0, DateTimeKind.Utc);
                // A 2000-byte file with a fixed UTC write time, so the Size and Date Modified
                // cells can be checked exactly.
                System.IO.File.SetLastWriteTimeUtc(explorer.File("Share/report.pdf", new string('x', 2000)), modified);
                explorer.File("Share/plan.docx");
                explorer.File("Share/Docs/inner.txt");

                var share = Child<NSEFolder>(explorer.Root, "Share");
                var items = Children(share);
                // Folders come before files and files are sorted by name, which gives Docs,
                // plan.docx, report.pdf, so index 2 is the PDF.
                var pdf = items[2];
                var icons = items.Select(i => { var e = new GetIconFileAndIndexEventArgs(); i.GetIconFileAndIndex(e); return e; }).ToArray();
                var shareIcon = new GetIconFileAndIndexEventArgs();
                share.GetIconFileAndIndex(shareIcon);

                Assert.Equal(new[] { "Docs", "plan.docx", "report.pdf" }, items.Select(i => i.GetDisplayName()));
                Assert.Equal(new[] { "Name", "Date Modified", "Type", "Size" }, share.GetColumns().Select(c => c.Name));
                Assert.Equal("report.pdf", Cell(share, pdf, "Name"));
                // The date is shown in local time with the "g" short date and time format.
                Assert.Equal(modified.ToLocalTime().ToString("g"), Cell(share, pdf, "Date Modified"));
                // The 2000 bytes are displayed as "2 KB".
                Assert.Equal("2 KB", Cell(share, pdf, "Size"));
                Assert.Equal("Folder", Cell(share, items[0], "Type"));
                Assert.Null(Cell(share, items[0], "Size"));
                // The share and the folder use fixed icon indexes. The .docx icon comes from the
                // extension's own assembly file, and the .pdf icon from the system.
                Assert.Equal(-33, shareIcon.IconIndex);
                Assert.Equal(-5, icons[0].IconIndex);
                Assert.Equal(IconExtractMode.File, icons[1].IconExtractMode);
                Assert.Equal(typeof(ExplorerRoot).Assembly.Location, icons[1].IconFile);
                Assert.Equal(IconExtractMode.System, icons[2].IconExtractMode);
                Assert.Equal("inner.txt", Assert.Single(Children((NSEFolder)items[0])).GetDisplayName());
            }
        }

        [Fact]
        public void BlockedTypesAndOversizedFiles_ShowRenamed_GetNoMenu_AreNotOpened()
        {
            using (var explorer = new Explorer(s =>
            {
                s.BlockedFileTypes = new[] { ".exe" };
                s.MapDriveClientFileSizeLimit = 1;
            }))
            {
                explorer.File("Share/setup.exe");
                explorer.File("Share/video.bin", new string('x', 2 * 1024 * 1024));
                explorer.File("Share/notes.txt");

                var share = Child<NSEFolder>(explorer.Root, "Share");
                var items = Children(share);

                // Both files are listed under replacement names ending in ".txt". The 2 MiB file
                // goes over the limit of 1 set above, and notes.txt keeps its name.
                Assert.Equal(new[] { "notes.txt", "[blocked file type][setup.exe].txt", "[exceeded max download size][video.bin].txt" },
                    items.Select(i => i.GetDisplayName()));
                // The replaced entries are picked out by their leading "[".
                foreach (var blocked in items.Where(i => i.GetDisplayName().StartsWith("[")))
                {
                    Assert.Empty(Menu(share, blocked));
                    // Handled without a call: the viewer's command (WPF, no display here) would throw.
                    Assert.True(share.OnOpen(new ExecuteMenuitemsEventArgs(null, new[] { blocked })));
                }
                // An ordinary file in the same folder still gets the "share" verb, so the empty
                // menus above come from the blocked state.
                Assert.Contains("share", Menu(share, items.Single(i => i.GetDisplayName() == "notes.txt")));
            }
        }

        [Fact]
        public void OpenOnline_OfferedForTheViewersTypes_ItsAddressShowsTheFile()
        {
            using (var explorer = new Explorer())
            {
                explorer.File("Share/Docs/report.pdf", "the report");
                explorer.File("Share/Docs/data.zip");

                var docs = Child<NSEFolder>(Child<NSEFolder>(explorer.Root, "Share"), "Docs");
                var report = Child<NSEItem>(docs, "report.pdf");

                // The PDF is a viewer type and gets "open"; the zip does not.
                Assert.Contains("open", Menu(docs, report));
                Assert.DoesNotContain("open", Menu(docs, Child<NSEItem>(docs, "data.zip")));
                // The "open" verb hands this address to the browser (OpenFileInViewerCommand; it shows WPF
                // message boxes, and Mono's shell execute reaches no browser, so its last step is not run here).
                string url = new OpenFileInViewerCommand(explorer.Mwd, ((IExplorerItem)report).Item.Info).GetWebUrl();
                // Downloading the address returns the file's contents, which shows that the URL
                // reaches this file on the server.
                using (var web = new WebClient())
                {
                    Assert.Equal("the report", web.DownloadString(url));
                }
            }
        }

        [Fact]
        public void SaveACopy_TakesTheNextFreeCopyName_AndRefreshesTheFolder()
        {
            using (var explorer = new Explorer())
            {
                explorer.File("Share/plan.docx", "the plan");
                // An existing "plan - Copy.docx" makes the next free name "plan - Copy (2).docx".
                explorer.File("Share/plan - Copy.docx", "older copy");

                var share = Child<NSEFolder>(explorer.Root, "Share");
                var plan = Child<NSEItem>(share, "plan.docx");
                Assert.Contains("save-copy", Menu(share, plan));
                Execute(share, "save-copy", plan);

                Assert.Equal("the plan", System.IO.File.ReadAllText(Path.Combine(explorer.Server.RootFolder, "Share", "plan - Copy (2).docx")));
                // The folder is refreshed exactly once after the copy.
                Assert.Equal(1, share.RefreshCount);
            }
        }

        [Fact]
        public void CreateOfficeFiles_InTheShare_InAFolder_BesideAFile()
        {
            using (var explorer = new Explorer())
            {
                explorer.File("Share/Docs/a.txt");

                var share = Child<NSEFolder>(explorer.Root, "Share");
                var docs = Child<NSEFolder>(share, "Docs");
                // No selection gives the background menu, which offers the office verbs.
                Assert.Contains("new-office-docx", Menu(share));
                // With no selection the file goes into the share. A selected folder receives the
                // file itself, and a selected file puts it beside that file, as the three "New
                // Document" checks show.
                Execute(share, "new-office-docx");
                Execute(share, "new-office-xlsx", docs);
                Execute(docs, "new-office-pptx", Child<NSEItem>(docs, "a.txt"));

                Assert.True(explorer.OnServer("Share/New Document.docx"));
                Assert.True(explorer.OnServer("Share/Docs/New Document.xlsx"));
                Assert.True(explorer.OnServer("Share/Docs/New Document.pptx"));
            }
        }

        [Fact]
        public void ShareInternally_MakesTheWebLink_OnlyWhereTheShareAllowsTheWebClient()
        {
            // Adds a second share, "Closed", whose web client is turned off.
            using (var explorer = new Explorer(s => s.Shares.Add(new ShareSettings { SharePath = "Closed", DriveLetter = "C", WebClientEnabled = false })))
            {
                explorer.File("Share/a.txt");
                explorer.File("Closed/b.txt");

                foreach (var name in new[] { "Share", "Closed" })
                {
                    var share = Child<NSEFolder>(explorer.Root, name);
                    var file = Assert.Single(Children(share));
                    Assert.Contains("share", Menu(share, file));
                    // The links window is WPF and the error box needs a display: both throw here, after the link is made.
                    Assert.ThrowsAny<Exception>(() => Execute(share, "share", file));
                }

                // Both runs threw, but only the share with the web client allowed ended up with a
                // public link.
                Assert.True(explorer.Mwd.FileGetPublicShareSettings("Share/a.txt").IsShared);
                Assert.False(explorer.Mwd.FileGetPublicShareSettings("Closed/b.txt").IsShared);
            }
        }

        [Fact]
        public void SessionExpired_TheFolderTakesTheDesktopClientsNewLogin()
        {
            using (var explorer = new Explorer())
            {
                explorer.File("Share/a.txt");
                var share = Child<NSEFolder>(explorer.Root, "Share");
                var client = ExplorerRoot.ApiClient;

                // The session ends on the server; the desktop client logs in again.
                Assert.True(new MwdServer(explorer.Server.BaseUrl, false, null) { SessionId = explorer.Mwd.SessionId }.LogOff());
                // The new login reaches the extension through the shared protocol.
                explorer.LogIn();

                // The folder built before the logoff still lists its file, and the extension has
                // switched to a different client object.
                Assert.Equal("a.txt", Assert.Single(Children(share)).GetDisplayName());
                Assert.NotSame(client, ExplorerRoot.ApiClient);
            }
        }

        [Fact]
        public void OpenedThroughTheDrivesJunction_RootListsThatShare()
        {
            using (var explorer = new Explorer())
            {
                explorer.File("Share/Docs/a.txt");
                explorer.File("Share/b.txt");
                // A target under the drives junction for the S share makes the root list that
                // share's contents and not the shares.
                explorer.Root.TargetFileOrFolder = @"S:\Share [restricted].{9EEABDA1-F165-4097-AD59-70D7060D2581}";

                Assert.Equal(new[] { "Docs", "b.txt" }, Children(explorer.Root).Select(i => i.GetDisplayName()));
                // The root then has the share's four columns.
                Assert.Equal(4, explorer.Root.GetColumns().Length);
            }
        }

        [Fact]
        public void Registration_PlacesTheRootUnderThisPC_UnregistrationRemovesIt()
        {
            // Both keys are under LocalMachine, so the test needs write access to that hive.
            const string key = @"Software\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\NameSpace\{9EEABDA1-F165-4097-AD59-70D7060D2581}";
            const string clsid = @"Software\Classes\CLSID\{9EEABDA1-F165-4097-AD59-70D7060D2581}";
            // Finds the single static non-public method of ExplorerRoot that is marked with the
            // given attribute.
            MethodInfo Function<T>() => typeof(ExplorerRoot).GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Single(m => m.IsDefined(typeof(T)));

            // As regasm does: the type's registration functions.
            Function<ComRegisterFunctionAttribute>().Invoke(null, new object[] { typeof(ExplorerRoot) });
            // Unregistration runs in finally, so the keys are removed even when an assertion
            // fails.
            try
            {
                // The null-conditional turns a missing key into a failed equality check and not a
                // NullReferenceException.
                Assert.Equal("SoldaTo [restricted]", Registry.LocalMachine.OpenSubKey(key)?.GetValue(""));
                Assert.Equal("Browse SoldaTo [restricted] shares", Registry.LocalMachine.OpenSubKey(clsid)?.GetValue("InfoTip"));
            }
            finally
            {
                Function<ComUnregisterFunctionAttribute>().Invoke(null, new object[] { typeof(ExplorerRoot) });
            }
            // After unregistration neither key remains.
            Assert.Null(Registry.LocalMachine.OpenSubKey(key));
            Assert.Null(Registry.LocalMachine.OpenSubKey(clsid));
        }
    }
}
