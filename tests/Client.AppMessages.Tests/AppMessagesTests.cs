/*
 * Tests how messages forwarded by a second instance or by Explorer become commands for the main
 * window, each against a test server started for that test. LoggedIn logs in, reads the server
 * configuration, builds a drive service over the same session, mounts the share as S: and only
 * then hands session, configuration and drives to the command factory; disposing it unmounts
 * before stopping the server. The tests first parse raw message strings, then create commands
 * through the factory and check the viewer address, opening in a desktop application with its lock
 * and unlock, the public share link, and the named-event and shared-memory handshake with the
 * Explorer side. Registry keys a test writes are removed in a finally block or by the menu removal
 * call, so the hive is left as it was.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.Http;
using System.Threading;
using AlviZa.HttpClientBLL;
using AlviZa.IOServiceBLL.Types;
using AlviZa.LogServiceBLL.Loggers;
using AlviZa.MwdServerBLL;
using AlviZa.SoldaToServerBLL;
using AlviZa.VirtualDriveBLL;
using AlviZa.VirtualDriveBLL.Types;
using Microsoft.Win32;
using SoldaTo.Client.Windows.Desktop.BLL;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.AppMessages;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS.Registry;
using Xunit;
using VirtualDrive = AlviZa.VirtualDriveBLL.VirtualDrive;
using File = System.IO.File;

namespace SoldaTo.Tests
{
    /// <summary>
    /// What the main window does with the messages from a second instance and from Explorer, after a
    /// login to the server replacement with its share mounted as S: (the CBFS stand-in).
    /// </summary>
    public class AppMessagesTests
    {
        /// <summary>A session, the share mounted as S: over the same session, and the commands of that login.</summary>
        private sealed class LoggedIn : IDisposable
        {
            /// <summary>
            /// Field initializers run before the constructor body, so the server is already up when
            /// the constructor reads its address and credentials.
            /// </summary>
            public TestServer Server { get; } = TestServer.Start();
            public MwdServer Mwd { get; }
            public MwdServerConfig2 Config { get; }
            public VirtualDrive Drive { get; }
            /// <summary>
            /// The command factory exists from the start but produces commands only once LoggedIn
            /// has been called at the end of the constructor.
            /// </summary>
            public AppMessageCommands Commands { get; } = new AppMessageCommands(new ApplicationController(null));

            public LoggedIn()
            {
                Mwd = new MwdServer(Server.BaseUrl, false, null);
                // The fixture fails here, before anything is mounted, if the login returns no
                // session id.
                Assert.False(string.IsNullOrEmpty(Mwd.Login(Server.UserName, Server.Password, "1.0.0.0", false).Result.SessionId));
                Config = Mwd.GetServerConfig2(false, true, false);
                var events = new VirtualDriveEvents();
                // The drive service reuses Mwd's session id, so the drive and the commands act as
                // one login; the server version must parse as a Version or this line throws.
                var service = SoldaToServerService.Create(new RaltezaHttpClient(new HttpClient(), Server.BaseUrl), Mwd.SessionId,
                    new Version(Mwd.ServerVersion), SoldaToServerConfiguration.Create(60, 1, 1, false, 0, 2, false, false, false, false), events);
                Drive = new VirtualDrive(service, new VirtualDriveConfiguration { RootDrive = "SMB<mwdsep>" + TestServer.ShareName, ServerConfig = Config },
                    new IOServiceConfiguration(Repo.NewScratchFolder()), events, new FileLogger());
                // S: is the letter every forwarded path in these tests uses; the factory matches
                // an item's drive letter against the drives it was given.
                Drive.MountVirtualDrive(new VirtualDriveMountingPoint
                {
                    DriveLetter = "S:", Point = "S:", ShareName = TestServer.ShareName, ServerSharePath = "dav/" + TestServer.ShareName
                });
                // Must follow the mount, since the factory resolves items through this drive list;
                // an item on any other letter gets no command.
                Commands.LoggedIn(Mwd, Config, new List<VirtualDrive> { Drive });
            }

            /// <summary>
            /// Writes straight into the server's folder for the share, not through the mounted
            /// drive, and returns that server-side path.
            /// </summary>
            public string ShareFile(string name, string text)
            {
                string path = Path.Combine(Server.RootFolder, TestServer.ShareName, name);
                File.WriteAllText(path, text);
                return path;
            }

            /// <summary>
            /// Parses the forwarded string and asks the factory; null comes back when no command
            /// applies.
            /// </summary>
            public IAppMessageCommand Command(string forwarded) => Commands.Create(AppMessage.Parse(forwarded));

            public void Dispose()
            {
                // Unmounting sits in try so the server is stopped even if the unmount throws.
                try
                {
                    Drive.UnmountVirtualDrive();
                }
                finally
                {
                    Server.Dispose();
                }
            }
        }

        [Fact]
        public void ForwardedArguments_GiveTheCommandAndTheItem()
        {
            // A forwarded message is a verb and a caret-quoted path joined by a pipe; the carets
            // keep the space, so "a b.docx" comes back whole.
            var coEdit = AppMessage.Parse(@"coedit|^S:\dir\a b.docx^");
            Assert.Equal(AppMessageKind.OpenInDesktopApp, coEdit.Kind);
            Assert.Equal(@"S:\dir\a b.docx", coEdit.Path);
            Assert.Equal(AppMessageKind.ShareLink, AppMessage.Parse(@"share|^S:\dir^").Kind);
            // A file association's unquoted %1: the path comes in pieces.
            var opened = AppMessage.Parse(@"S:\my|report.pdf");
            Assert.Equal(AppMessageKind.OpenInViewer, opened.Kind);
            Assert.Equal(@"S:\my report.pdf", opened.Path);
            Assert.Equal(AppMessageKind.SessionIsExpired, AppMessage.Parse("SessionIsExpired").Kind);
            // The kind is read from the prefix, and everything after it, the newline and drive
            // included, is kept unchanged as Path.
            var provider = AppMessage.Parse("IOProviderUnathorizedhttps://login.example/auth\nS:\\");
            Assert.Equal(AppMessageKind.ProviderIsUnauthorized, provider.Kind);
            Assert.Equal("https://login.example/auth\nS:\\", provider.Path);

            // The Explorer menu's command line, as a second instance forwards it.
            var settings = (System.Configuration.ApplicationSettingsBase)typeof(AppGlobals).Assembly
                .GetType("SoldaTo.Client.Windows.Desktop.Properties.Settings").GetProperty("Default").GetValue(null);
            // The setting is turned on so that AddExplorerMenu writes the command keys read below.
            settings["AddExplorerMenu"] = true;
            AppMessage.AddExplorerMenu(new[] { "S:" });
            AppMessage Forwarded(string menuKey, string item)
            {
                using (var command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + menuKey + @"\command"))
                {
                    // The item replaces %V as Explorer substitutes the selected file or folder.
                    string line = ((string)command.GetValue("")).Replace("%V", item);
                    // Splitting on double quotes alternates unquoted and quoted pieces: quoted
                    // pieces (odd index) are always kept, unquoted ones only if not blank, then
                    // all are trimmed and the program path dropped; for a line such as "app.exe"
                    // verb "S:\a.docx" this gives verb and S:\a.docx, joined as verb|S:\a.docx.
                    var arguments = line.Split('"').Where((part, i) => i % 2 == 1 || part.Trim().Length > 0).Select(part => part.Trim()).Skip(1);
                    return AppMessage.Parse(string.Join("|", arguments));
                }
            }
            Assert.Equal(AppMessageKind.OpenInDesktopApp, Forwarded(@"*\shell\SoldaTo\shell\Open in Co-Edit Mode", @"S:\a.docx").Kind);
            var upload = Forwarded(@"Directory\shell\SoldaTo\shell\Bulk Upload", @"S:\photos");
            Assert.Equal(AppMessageKind.BulkUpload, upload.Kind);
            Assert.Equal(@"S:\photos", upload.Path);
            // Removes the menu keys added above, so the user's hive is not left with them.
            WinReg.RemoveCommandsFromRightClick(false);

            using (var session = new LoggedIn())
            {
                Assert.IsType<OpenFileInDesktopAppCommand>(session.Command(@"coedit|^S:\a.docx^"));
                Assert.IsType<OpenFileInViewerCommand>(session.Command(@"S:\a.pdf"));
                var share = Assert.IsType<ShareAppMessageCommand>(session.Command(@"share|^s:\dir\a.txt^"));
                // The link keeps the lower-case drive letter it was given, while the command was
                // still created, so the drive match ignores case.
                Assert.Equal(@"s:\dir\a.txt", share.DriveLink);
                // No drive for the item, no command; none after the log off either.
                Assert.Null(session.Command(@"coedit|^T:\a.docx^"));
                // After the log off the factory has no session or drives, so even the S: item
                // below yields null.
                session.Commands.LoggedOff();
                Assert.Null(session.Command(@"coedit|^S:\a.docx^"));
            }
        }

        [Fact]
        public void OpenInViewer_AddressCarriesTheSessionAndItsKeyedHash()
        {
            using (var session = new LoggedIn())
            {
                session.ShareFile("report.pdf", "the report");
                var viewer = Assert.IsType<OpenFileInViewerCommand>(session.Command(@"S:\report.pdf"));

                string url = viewer.GetWebUrl();

                // The id is the server path with its slashes escaped as %2f; only the prefix is
                // compared because the shs value is checked by the server accepting the download
                // below.
                Assert.StartsWith(session.Server.BaseUrl + "view.aspx?id=dav2%2fShare%2freport.pdf&sess=" + session.Mwd.SessionId + "&shs=", url);
                // The server shows the file only for the session with its hash.
                using (var web = new WebClient())
                {
                    Assert.Equal("the report", web.DownloadString(url));
                }
            }
        }

        [Fact]
        public void OpenInDesktopApp_LocksTheFileOnTheServer_UnlocksWhenTheProgramEnds()
        {
            string appFolder = Repo.NewScratchFolder();
            string argumentsFile = Path.Combine(appFolder, "arguments");
            // The Office application: records what it opens and runs for two seconds.
            File.WriteAllText(Path.Combine(appFolder, "winword.exe"), "#!/usr/bin/env bash\necho \"$@\" > '" + argumentsFile + "'\nsleep 2\n");
            // The script runs through its shebang line, so it needs the execute bit before it can
            // be started.
            Process.Start("chmod", "+x \"" + Path.Combine(appFolder, "winword.exe") + "\"").WaitForExit();
            // The App Paths entry's Path value points the lookup of the executable at the scratch
            // folder, so the script is what gets started.
            const string appPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\winword.exe";
            using (var key = Registry.LocalMachine.CreateSubKey(appPaths))
            {
                key.SetValue("Path", appFolder);
            }
            // The finally block deletes the key even when an assertion fails; false means no
            // exception if it is already gone.
            try
            {
                using (var session = new LoggedIn())
                {
                    session.ShareFile("plan.docx", "plan");
                    // A second, separate session observes the lock from outside the session that
                    // opened the file.
                    var other = new MwdServer(session.Server.BaseUrl, false, null);
                    other.Login(session.Server.UserName, session.Server.Password, "1.0.0.0", false).Wait();

                    session.Command(@"coedit|^S:\plan.docx^").Execute();

                    // The lock is already held when Execute returns, before the application has
                    // written anything.
                    Assert.True(other.FileIsLocked("dav/Share/plan.docx"));
                    // The application is started, not waited for: its record comes when it has run.
                    for (int i = 0; i < 200 && !(File.Exists(argumentsFile) && File.ReadAllText(argumentsFile).Length > 0); i++) Thread.Sleep(100);
                    // The application gets the file's address on the server as one argument.
                    Assert.Equal(session.Server.BaseUrl + "dav/Share/plan.docx", File.ReadAllText(argumentsFile).Trim());
                    // The script sleeps two seconds and the unlock follows its exit, so the lock
                    // is polled every 200 ms for up to 20 seconds.
                    var deadline = DateTime.UtcNow.AddSeconds(20);
                    while (other.FileIsLocked("dav/Share/plan.docx") && DateTime.UtcNow < deadline)
                    {
                        Thread.Sleep(200);
                    }
                    Assert.False(other.FileIsLocked("dav/Share/plan.docx"));
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(appPaths, false);
            }
        }

        [Fact]
        public void ShareLink_ReadsTheFilesLinkSettings_MakesAPublicLinkOnce()
        {
            using (var session = new LoggedIn())
            {
                session.ShareFile("offer.txt", "the offer");
                var share = Assert.IsType<ShareAppMessageCommand>(session.Command(@"share|^S:\offer.txt^"));

                // The first call creates the public link; the download below proves it works
                // without a session.
                string link = share.GetWebLink();

                using (var web = new WebClient())
                {
                    Assert.Equal("the offer", web.DownloadString(link));
                }
                // The second time the server's settings give the link the file has.
                Assert.Equal(link, share.GetWebLink());
                // A share without the web client gives no web link.
                session.Config.WebClientEnabled = false;
                // Config is the same object the factory was given, so switching the web client off
                // here changes what the existing command returns.
                Assert.Equal(string.Empty, share.GetWebLink());
            }
        }

        [Fact]
        public void ExtensionsLogin_HeldAfterLogin_EmptyAfterLogOff()
        {
            using (var server = TestServer.Start())
            {
                var mwd = new MwdServer(server.BaseUrl, false, null);
                mwd.Login(server.UserName, server.Password, "1.0.0.0", false).Wait();
                var requests = new List<bool>();
                // The callback records each login request's openExplorer flag; the lock guards it
                // because the protocol may call it from another thread.
                var protocol = new DlpLoginProtocol(openExplorer => { lock (requests) requests.Add(openExplorer); });
                // Explorer's side: the events and the map as DlpEventsClient and Utils open them.
                var loginRequest = new EventWaitHandle(false, EventResetMode.ManualReset, "RALTEZA Client for Windows.LoginRequest");
                // Both events are manual-reset, so a Set stays visible until Reset, and both are
                // shared with the protocol by name.
                var loggedIn = new EventWaitHandle(false, EventResetMode.ManualReset, "RALTEZA Client for Windows.LoggedIn");

                // The extension pulses the request (Set, Reset); Mono's pool wait can miss a pulse,
                // so here it stays set until the client has seen it.
                loginRequest.Set();
                // Waits up to five seconds (50 × 100 ms) for the protocol to report the request
                // before clearing the event.
                for (int i = 0; i < 50 && requests.Count == 0; i++) Thread.Sleep(100);
                loginRequest.Reset();
                // LoggedIn writes the session into the shared map and sets the LoggedIn event.
                protocol.LoggedIn(mwd);

                Assert.True(loggedIn.WaitOne(5000));
                // The main window's handle last: Explorer sends its window messages there.
                string[] fields = ReadSession().Split('|');
                // Fields are server name, session id, the text False, server version and then the
                // window handle, which must parse as an int.
                Assert.Equal(new[] { mwd.MwdServerName, mwd.SessionId, "False", server.Settings.ServerVersion }, fields.Take(4));
                Assert.True(int.TryParse(fields[4], out _));
                lock (requests)
                {
                    Assert.NotEmpty(requests);
                    // Requests raised through the event never ask to open Explorer.
                    Assert.DoesNotContain(true, requests);
                }

                // (LoggedOut is a pulse, which Mono's waits miss.)
                protocol.LoggedOut();

                // WaitOne(0) polls without blocking: after the log out the event is no longer set
                // and the map holds an empty string.
                Assert.False(loggedIn.WaitOne(0));
                Assert.Equal(string.Empty, ReadSession());
            }
        }

        /// <summary>
        /// OpenExisting throws if the map was never created; ReadString reads one length-prefixed
        /// string from the start of the view.
        /// </summary>
        private static string ReadSession()
        {
            using (var map = MemoryMappedFile.OpenExisting("SoldaTo DLP"))
            using (var reader = new BinaryReader(map.CreateViewStream()))
            {
                return reader.ReadString();
            }
        }
    }
}
