/*
 * Drives the desktop client's start, mount and log-off steps without its window: saved settings
 * are written through the client's Settings object, reached by reflection, a TestServer plays the
 * server, and LogIn plus LogInResult build what a login hands to the mount step. Each mount test
 * runs MountSharesTask and unmounts in a finally block, so a failed assertion leaves no drive
 * mounted. Settings is static and shared across tests, so each test sets the values it relies on
 * before using them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlviZa.MwdServerBLL;
using AlviZa.VirtualDriveBLL;
using callback.CBFSConnect;
using Microsoft.Win32;
using SoldaTo.Client.Windows.Desktop.BLL;
using SoldaTo.Client.Windows.Desktop.BLL.VirtualDrive;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogOff;
using SoldaTo.Client.Windows.Desktop.ElleVio.Services;
using SoldaTo.Client.Windows.Desktop.SoldaToClientBLL.CommandLineArgumentEngineBLL;
using SoldaTo.Client.Windows.Desktop.SoldaToClientBLL.Tasks;
using Xunit;
using VirtualDrive = AlviZa.VirtualDriveBLL.VirtualDrive;

namespace SoldaTo.Tests
{
    /// <summary>
    /// The desktop client's jobs as MainWindow joins them, through the classes that touch no WPF
    /// type: start (command line and saved settings into the form's model), mount, log off.
    /// </summary>
    public class ClientJobTests
    {
        /// <summary>
        /// Version the client reports to the server at login.
        /// </summary>
        private const string ClientVersion = "1.0.0.0";

        /// <summary>The client's saved user settings (Properties.Settings.Default, internal to the client).</summary>
        internal static readonly ApplicationSettingsBase Settings = (ApplicationSettingsBase)typeof(MwdServer).Assembly
            .GetType("SoldaTo.Client.Windows.Desktop.Properties.Settings").GetProperty("Default").GetValue(null);

        [Fact]
        public void Start_CommandLineOverSavedSettingsFillsTheForm()
        {
            Settings["ServerURL"] = "https://saved.example";
            Settings["Username"] = "saved";
            // The password is saved protected, and must reach the form as plain "p@ss".
            Settings["Password"] = new DataProtection().Protect("p@ss");
            Settings["DriveLetter"] = "M:";
            Settings["RememberMe"] = true;
            Settings["MapOnStartup"] = false;
            Settings["UseMyCurrentLogin"] = false;

            // The expected values below show the user name lowered to jsmith, the bare letter x
            // turned into "X:", and the saved MapOnStartup false overridden.
            var commandLine = new CommandLineArgumentEngine(new[] { "/s", "http://files.example", "/u", "JSmith", "/d", "x", "-m", "/q" }).Run();
            var viewModel = new LoadMainWindowViewModel(new ApplicationServices(), commandLine).Run();

            Assert.Equal("http://files.example", viewModel.ServerUrl);
            Assert.Equal("jsmith", viewModel.Username);
            Assert.Equal("X:", viewModel.DriveLetter);
            // Remember me is saved as true, so the saved password still fills the form even though
            // the user name came from the command line.
            Assert.Equal("p@ss", viewModel.Password);
            Assert.True(viewModel.RememberMe && viewModel.MapOnStartup && viewModel.QuietMode);
            Assert.False(viewModel.UseMyCurrentLogin);

            // "/u current" is the Windows login; without Remember me no saved user name or password
            // reaches the form, the rest comes from the saved settings.
            Settings["RememberMe"] = false;
            // A capital -U still selects the current Windows login, so the switch is matched
            // whatever its case.
            viewModel = new LoadMainWindowViewModel(new ApplicationServices(),
                new CommandLineArgumentEngine(new[] { "-U", "current" }).Run()).Run();

            Assert.True(viewModel.UseMyCurrentLogin);
            Assert.Equal(string.Empty, viewModel.Username);
            Assert.Equal(string.Empty, viewModel.Password);
            // No switch gave a server or a letter, so both come from the saved settings.
            Assert.Equal("https://saved.example", viewModel.ServerUrl);
            Assert.Equal("M:", viewModel.DriveLetter);
        }

        [Fact]
        public async Task Mount_EachShareOnItsDriveLetter()
        {
            using (var server = TestServer.Start())
            {
                // The share asks for its own letter S:, different from the form's W: passed to the
                // mount below.
                server.Settings.Shares[0].DriveLetter = "S:";
                System.IO.File.WriteAllText(Path.Combine(server.RootFolder, TestServer.ShareName, "report.txt"), "hello");
                Settings["SupportsMultipleDriveLetters"] = true;
                var mwdServer = await LogIn(server);

                // "W:" is the form's letter; this share ends up on S: instead, as the mounting
                // point check shows.
                var mountResult = await new MountSharesTask(mwdServer, await LogInResult(mwdServer), "W:", new VirtualDriveEvents()).Run();

                // Assert.Single fails the test unless the share produced exactly one drive.
                var drive = Assert.Single(mountResult.Drives);
                try
                {
                    Assert.Equal(string.Empty, mountResult.Message);
                    Assert.True(drive.Cbfs.Active);
                    Assert.Equal(new[] { "S:" }, drive.Cbfs.MountingPoints);
                    // report.txt is listed at the root, so the S: drive is the share itself rather
                    // than a folder of shares.
                    Assert.Contains("report.txt", List(drive, "\\"));
                }
                finally
                {
                    drive.UnmountVirtualDrive();
                }
            }
        }

        [Fact]
        public async Task Mount_ServerWithoutSeveralDriveLetters_PutsItsSharesUnderTheFormsLetter()
        {
            using (var server = TestServer.Start())
            {
                server.Settings.Shares[0].DriveLetter = "S:";
                // Both the server and the client setting turn several letters off.
                server.Settings.SupportsMultipleDriveLetters = false;
                Settings["SupportsMultipleDriveLetters"] = false;
                var mwdServer = await LogIn(server);

                var mountResult = await new MountSharesTask(mwdServer, await LogInResult(mwdServer), "W:", new VirtualDriveEvents()).Run();

                var drive = Assert.Single(mountResult.Drives);
                try
                {
                    // The share's own S: is not used; the form's W: is.
                    Assert.Equal(new[] { "W:" }, drive.Cbfs.MountingPoints);
                    // The root lists the share by name, so the share appears as a folder under W:.
                    Assert.Contains(TestServer.ShareName, List(drive, "\\"));
                }
                finally
                {
                    drive.UnmountVirtualDrive();
                }
            }
        }

        [Fact]
        public void Mount_DriveLetters_CheckedBeforeMounting()
        {
            var shares = new[]
            {
                new MwdShare { DriveLetter = "S:", SharePath = "//Docs//" },
                new MwdShare { DriveLetter = "T", SharePath = "//Team//" },
                new MwdShare { DriveLetter = "U:", AllowedPaths = new[] { "A", "B" } },
            };

            // CanDriveBeMounted changes this list in place, which is why it is checked again after
            // the call.
            var letters = new List<string> { "S:", "T", "U:" };
            // 'U' is passed as a letter already in use.
            var result = MountTask.CanDriveBeMounted(letters, new List<char> { 'U' }, shares);

            // The letters that cannot be used are dropped, each share named with its reason.
            Assert.True(result.CanBeMounted);
            Assert.Equal(new[] { "S:" }, letters);
            // "T" lacks its colon, so its format is refused; the share is named by its SharePath
            // with the slashes removed.
            Assert.Contains("Team : Incorect drive letter format. T", result.Message);
            // A share with no SharePath is named by its AllowedPaths joined with ", ".
            Assert.Contains("A, B : Drive letter U: is already in use.", result.Message);

            // A duplicate letter refuses the whole mount rather than dropping one of the two.
            letters = new List<string> { "S:", "S:" };
            result = MountTask.CanDriveBeMounted(letters, new List<char>(), shares);
            Assert.False(result.CanBeMounted);
            Assert.Equal("All Drive Letters must be unique!", result.Message);
        }

        [Fact]
        public async Task LogOff_EndsTheSessionAndRemovesTheNavigationPaneFolders()
        {
            using (var server = TestServer.Start())
            {
                var mwdServer = await LogIn(server);
                string id = Guid.NewGuid().ToString();
                RegistryFunc.CreateFolderInNavigationBar(id, "SoldaTo (S:)", "S:\\", "client.exe");
                // The fresh GUID is recorded with a trailing ';' so that log off knows to remove
                // this folder.
                Settings["NavigationBarGUIDs"] = id + ";";
                Assert.True(RegistryFunc.FolderExistsInNavigationBar(id));
                // Another desktop icon that is hidden, such as the Recycle Bin.
                const string hiddenIcons = @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel";
                // An unrelated value that log off must leave as it is.
                Registry.SetValue(@"HKEY_CURRENT_USER\" + hiddenIcons, "{645FF040-5081-101B-9F08-00AA002F954E}", 1);

                Assert.True(await new LogOffTask(mwdServer, null, null, false).Run());

                Assert.False(RegistryFunc.FolderExistsInNavigationBar(id));
                Assert.Equal(1, Registry.GetValue(@"HKEY_CURRENT_USER\" + hiddenIcons, "{645FF040-5081-101B-9F08-00AA002F954E}", null));
                // A listing with the old session must fail, which shows the server ended the
                // session.
                var listing = await mwdServer.FolderGetChildren(string.Empty);
                Assert.False(listing.Success);
            }
        }

        [Fact]
        public async Task FilesCache_ADownloadStoppedAndStartedAgainCountsEachBlockOnce()
        {
            using (var server = TestServer.Start())
            {
                // Eight blocks of 512 KiB.
                var content = new byte[8 * 524288];
                new Random(1).NextBytes(content);
                System.IO.File.WriteAllBytes(Path.Combine(server.RootFolder, TestServer.ShareName, "cached.bin"), content);
                var mwdServer = await LogIn(server);
                const string name = "Share/cached.bin";

                // The file is closed and opened again while its first download is on its way.
                FilesCache.StartDownload(mwdServer, name, content.Length, new MemoryStream());
                // Waits up to about 2 seconds (200 × 10 ms) for byte 1, then stops the download
                // part-way.
                for (int i = 0; i < 200 && !FilesCache.IsByteDownloaded(name, 1); i++) System.Threading.Thread.Sleep(10);
                FilesCache.StopDownload(name);
                // Starting again on the same name, with a new stream, resumes the download.
                FilesCache.StartDownload(mwdServer, name, content.Length, new MemoryStream());
                // Waits up to about 10 seconds for the byte at content.Length, the file's last.
                for (int i = 0; i < 200 && !FilesCache.IsByteDownloaded(name, content.Length); i++) System.Threading.Thread.Sleep(50);
                // The extra half second lets any late block arrive, so a block counted twice would
                // still show up in the next check.
                System.Threading.Thread.Sleep(500);

                // content.Length + 1 = 4,194,305 must not count as downloaded; a block counted
                // twice could report more than the file's 4,194,304 bytes.
                Assert.False(FilesCache.IsByteDownloaded(name, content.Length + 1));
                Assert.Equal(content, FilesCache.ReadDownloadedBytes(name, 0, content.Length));
                FilesCache.StopDownload(name);
            }
        }

        internal static async Task<MwdServer> LogIn(TestServer server)
        {
            var mwdServer = new MwdServer(server.BaseUrl, false, string.Empty);
            var user = await mwdServer.Login(server.UserName, server.Password, ClientVersion, false);
            // The session id from the login reply is set on the server object so later calls use
            // it.
            mwdServer.SessionId = user.SessionId;
            return mwdServer;
        }

        /// <summary>LogInTask's result: the server's configuration with its shares as "//name//".</summary>
        internal static async Task<LogInTaskResult> LogInResult(MwdServer mwdServer)
        {
            var serverConfig = await new GetServerConfigurationTask(mwdServer, "5.4.1.3").Run();
            foreach (var share in serverConfig.mwdShares)
            {
                // Shares are wrapped as "//name//"; CanDriveBeMounted's messages name shares with
                // these slashes removed.
                share.SharePath = "//" + share.SharePath + "//";
            }
            return new LogInTaskResult
            {
                IsSuccessful = true,
                ServerConfig = serverConfig,
                SessionID = mwdServer.SessionId,
                ServerVersion = new Version(serverConfig.ServerVersion)
            };
        }

        /// <summary>A folder of the mounted drive as Windows lists it.</summary>
        private static List<string> List(VirtualDrive drive, string directory)
        {
            var names = new List<string>();
            // IntPtr.Zero starts a new enumeration; each reply's context is passed into the next
            // call.
            IntPtr context = IntPtr.Zero;
            while (true)
            {
                var e = drive.Cbfs.Raise(new CBFSEnumerateDirectoryEventArgs { DirectoryName = directory, Mask = "*", EnumerationContext = context });
                Assert.Equal(0, e.ResultCode);
                context = e.EnumerationContext;
                // FileFound false ends the listing; the loop exits with the last context, which is
                // still closed below.
                if (!e.FileFound) break;
                names.Add(e.FileName);
            }
            drive.Cbfs.Raise(new CBFSCloseDirectoryEnumerationEventArgs { DirectoryName = directory, EnumerationContext = context });
            return names;
        }
    }
}
