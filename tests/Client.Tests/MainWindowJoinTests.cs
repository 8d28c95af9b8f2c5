/*
 * Joins MainWindow's handlers to mounted drives through MountedDrivesEvents and checks that each
 * drive event reaches the right one. Join wires a VirtualDriveEvents to delegates that only count
 * or record into this instance's fields. xUnit creates a new instance for each test, so each test
 * starts with empty fields. The tests mount with Mount, hand the result to the joined object and
 * then raise CBFS directory enumerations to make the drive call the server. Handlers may run on
 * other threads, so notices are read under a lock and conditions are polled with Eventually.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AlviZa.MwdServerBLL;
using AlviZa.SoldaToServerBLL.Events.Models;
using AlviZa.VirtualDriveBLL;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;
using callback.CBFSConnect;
using SoldaTo.Client.Windows.Desktop.BLL;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks;
using Xunit;
using VirtualDrive = AlviZa.VirtualDriveBLL.VirtualDrive;
using static SoldaTo.Tests.ClientJobTests; // Settings, LogIn, LogInResult

// The client's saved settings are one object for the whole test run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoldaTo.Tests
{
    /// <summary>
    /// What MainWindow joins to the mounted drives (MountedDrivesEvents), through the drives
    /// MountSharesTask mounts on the CBFS stand-in: the settings window's changes, the server
    /// gone, the session expired, a storage provider's sign-in, a slow listing. The window's own
    /// handlers are WPF windows, so the tests stand in for them with the delegates MainWindow passes.
    /// </summary>
    public class MainWindowJoinTests
    {
        /// <summary>
        /// Counters raised by the server-gone and session-expired handlers. Tests read them as
        /// greater than zero, because a handler may fire more than once.
        /// </summary>
        private int _serverIsNotAvailable;
        private int _sessionIsExpired;
        /// <summary>
        /// Locked on every access because drive events can record notices from worker threads.
        /// </summary>
        private readonly List<string> _notices = new List<string>();
        /// <summary>
        /// Each question about a slow operation is stored as "path|message". The paths of the
        /// closed questions go to _done.
        /// </summary>
        private readonly List<string> _asked = new List<string>();
        private readonly List<string> _done = new List<string>();
        private readonly List<string> _signIns = new List<string>();

        private MountedDrivesEvents Join(VirtualDriveEvents events)
        {
            // The delegates follow the order of the constructor's parameters. The second one does
            // nothing, and these tests do not check it.
            return new MountedDrivesEvents(events, () => _serverIsNotAvailable++, () => { }, () => _sessionIsExpired++,
                text => _signIns.Add(text),
                e => { lock (_notices) _notices.Add(e.Message); },
                (path, message) =>
                {
                    _asked.Add(path + "|" + message);
                    // Every slow-operation question is answered with cancel, so a listing that
                    // hangs must end on its own.
                    return new OperationIsTakingTooLongResult { CancelOperation = true };
                },
                path => _done.Add(path));
        }

        [Fact]
        public async Task SettingsChanges_ReachTheMountedDrives()
        {
            using (var server = TestServer.Start())
            {
                var events = new VirtualDriveEvents();
                var joined = Join(events);
                var mounted = await Mount(server, await LogIn(server), events);
                var drive = Assert.Single(mounted.Drives);
                try
                {
                    // Mounted must come before SettingsChanged, or there are no drives for the
                    // changes to reach.
                    joined.Mounted(mounted);
                    Settings["CacheRefreshInterval"] = 77;
                    Settings["FileCacheTimeout"] = 2.5;
                    Settings["OperationTimeout"] = 42;
                    Settings["OptimizeForPerformance"] = false;
                    // Only the four changed properties are passed, as the settings window reports
                    // them.
                    var changed = new SettingsPropertyCollection();
                    foreach (var name in new[] { "CacheRefreshInterval", "FileCacheTimeout", "OperationTimeout", "OptimizeForPerformance" })
                    {
                        changed.Add(Settings.Properties[name]);
                    }

                    joined.SettingsChanged(changed);

                    var cache = drive.Controller.VirtualDriveService.Services.CachingService;
                    Assert.Equal(77, cache.DIRECTORY_REFRESH_INTERVAL);
                    Assert.Equal(2.5, cache.FILE_REFRESH_INTERVAL);
                    // OperationTimeout and OptimizeForPerformance go to the mount's server
                    // configuration, not to the caching service.
                    Assert.Equal(42, mounted.ServerConfiguration.OperationTimeout);
                    Assert.False(mounted.ServerConfiguration.OptimizeForPerformance);

                    // After the log off the window's changes wait for the next login.
                    joined.LoggedOff();
                    Settings["CacheRefreshInterval"] = 5;
                    joined.SettingsChanged(changed);
                    // After LoggedOff, the change to 5 does not reach the cache, which still holds
                    // 77.
                    Assert.Equal(77, cache.DIRECTORY_REFRESH_INTERVAL);
                }
                finally
                {
                    drive.UnmountVirtualDrive();
                    // Reload drops the in-memory changes, so later tests see the saved values
                    // again.
                    Settings.Reload();
                }
            }
        }

        [Fact]
        public async Task ExpiredSessionAndServerGone_ReachTheirHandlers()
        {
            // The events and the joined handlers are created outside the server's using block
            // because the drive is still used after the server stops.
            var events = new VirtualDriveEvents();
            var joined = Join(events);
            VirtualDrive drive;
            using (var server = TestServer.Start())
            {
                var mwdServer = await LogIn(server);
                var mounted = await Mount(server, mwdServer, events);
                drive = Assert.Single(mounted.Drives);
                joined.Mounted(mounted);

                // Ending the session on the server makes the next listing fail as an expired
                // session.
                mwdServer.LogOff();
                Raise(drive, "\\");
                // Polled because the handler may be called after Raise returns. The wait is up to
                // 10 seconds.
                Eventually(() => _sessionIsExpired > 0);
                Assert.Contains("Session is expired!", Notices());
                // An expired session must not also be reported as the server being gone.
                Assert.Equal(0, _serverIsNotAvailable);
            }
            try
            {
                // The server has stopped.
                Raise(drive, "\\Docs");
                // The server's using block has disposed it, so the listing now reports the server
                // as offline.
                Assert.True(_serverIsNotAvailable > 0);
                Assert.Contains("Server is offline", Notices());
            }
            finally
            {
                drive.UnmountVirtualDrive();
            }
        }

        [Fact]
        public async Task AStorageProvidersSignIn_ReachesItsHandler()
        {
            using (var server = TestServer.Start())
            {
                var events = new VirtualDriveEvents();
                // The joined object is not kept, but its handlers stay on events and still receive
                // the sign-in.
                Join(events);
                var drive = Assert.Single((await Mount(server, await LogIn(server), events)).Drives);
                try
                {
                    // The sign-in address is set only after mounting, so the listing of \Docs that
                    // follows is what brings it back.
                    server.Settings.Shares[0].AuthenticationUrl = server.BaseUrl + "signin";
                    Raise(drive, "\\Docs");
                    // The sign-in address and the item, for the window's address and title.
                    Assert.Equal(server.BaseUrl + "signin\nDocs", _signIns.Distinct().Single());
                }
                finally
                {
                    drive.UnmountVirtualDrive();
                }
            }
        }

        [Fact]
        public async Task SlowListing_AsksAndIsCancelled()
        {
            // A server that takes connections and never answers.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var connections = new List<TcpClient>();
            // The accepted connections are kept open and never read, so every request sent here
            // hangs. The loop ends with an exception once the listener stops.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    lock (connections) connections.Add(client);
                }
            });
            var events = new VirtualDriveEvents();
            var joined = Join(events);
            try
            {
                using (var server = TestServer.Start())
                {
                    // A small OperationTimeout makes the slow-operation question come quickly.
                    Settings["OperationTimeout"] = 1;
                    server.Settings.Shares[0].DriveLetter = "S:";
                    var mwdServer = await LogIn(server);
                    // The login result is built before the redirect, while requests still reach
                    // the real test server.
                    var logInResult = await LogInResult(mwdServer);
                    // From here on the drive's requests go to the silent listener.
                    mwdServer.MwdServerName = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
                    // The prepared login result is passed, so Mount sends no configuration request
                    // to the listener.
                    var mounted = await Mount(server, mwdServer, events, logInResult);
                    var drive = Assert.Single(mounted.Drives);
                    try
                    {
                        joined.Mounted(mounted);
                        // Run on another thread because the listing blocks until the handler's
                        // cancel ends it.
                        var listing = Task.Run(() => Raise(drive, "\\"));

                        // Cancelled: the listing ends without the server's answer.
                        Assert.True(listing.Wait(TimeSpan.FromSeconds(30)));
                        // The cancelled listing reports no entry.
                        Assert.False(listing.Result.FileFound);
                        var question = Assert.Single(_asked);
                        Assert.Contains("is taking longer than expected", question);
                        // The question closes when the listing ends.
                        Assert.Equal(new[] { question.Split('|')[0] }, _done);
                    }
                    finally
                    {
                        drive.UnmountVirtualDrive();
                    }
                }
            }
            finally
            {
                // Restores the settings, stops the accept loop and closes the sockets it kept.
                Settings.Reload();
                listener.Stop();
                lock (connections) connections.ForEach(c => c.Close());
            }
        }

        private static async Task<MountSharesResult> Mount(TestServer server, MwdServer mwdServer, VirtualDriveEvents events,
            LogInTaskResult logInResult = null)
        {
            // Every mount in these tests uses S: with multiple drive letters on, which gives one
            // drive on S:. The login result is fetched only when the caller did not pass one.
            server.Settings.Shares[0].DriveLetter = "S:";
            Settings["SupportsMultipleDriveLetters"] = true;
            return await new MountSharesTask(mwdServer, logInResult ?? await LogInResult(mwdServer), "W:", events).Run();
        }

        private List<string> Notices()
        {
            // A copy made under the lock, so the asserts never walk a list that a handler is still
            // adding to.
            lock (_notices) return new List<string>(_notices);
        }

        /// <summary>Windows asks the drive for a folder's first entry.</summary>
        private static CBFSEnumerateDirectoryEventArgs Raise(VirtualDrive drive, string directory)
        {
            // Only the first entry is asked for. The enumeration is then closed with the context
            // that call returned.
            var e = drive.Cbfs.Raise(new CBFSEnumerateDirectoryEventArgs { DirectoryName = directory, Mask = "*", EnumerationContext = IntPtr.Zero });
            drive.Cbfs.Raise(new CBFSCloseDirectoryEnumerationEventArgs { DirectoryName = directory, EnumerationContext = e.EnumerationContext });
            return e;
        }

        private static void Eventually(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // Checks every 50 ms for at most 10 seconds. The final assert checks the condition
            // once more, so it passes if the condition turned true at the last moment.
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }
    }
}
