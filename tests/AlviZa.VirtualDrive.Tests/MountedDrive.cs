// Test helper: mounts a share of the server replacement through AlviZa's VirtualDrive on the CBFS
// stand-in, and raises the driver's events the way Windows does on a program's file calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using callback.CBFSConnect;
using AlviZa.HttpClientBLL;
using AlviZa.HttpClientBLL.RequestTypes;
using AlviZa.IOServiceBLL.Types;
using AlviZa.LogServiceBLL.Loggers;
using AlviZa.MwdServerBLL;
using AlviZa.SoldaToServerBLL;
using AlviZa.VirtualDriveBLL;
using AlviZa.VirtualDriveBLL.Types;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SoldaTo.Tests
{
    /// <summary>
    /// Owns a started TestServer, a logged-in service and a VirtualDrive mounted as "S:" for one
    /// test. Dispose unmounts the drive if it is still active and then stops the server. The Create
    /// and Open methods hand out Handle objects whose contexts carry each file through the later
    /// driver events.
    /// </summary>
    public sealed class MountedDrive : IDisposable
    {
        // Win32 values the driver passes.
        public const int ReadAccess = 0x120089;      // FILE_GENERIC_READ
        public const int ReadWriteAccess = 0x12019F; // FILE_GENERIC_READ | FILE_GENERIC_WRITE
        public const int DeleteAccess = 0x110080;    // DELETE | SYNCHRONIZE | FILE_READ_ATTRIBUTES
        public const int FileCreate = 2;
        public const int FileOpen = 1;
        public const int Normal = 0x80;
        public const int Directory = 0x10;

        /// <summary>
        /// Counter for HandleInfo values. Interlocked.Increment makes the first handle 1 and gives
        /// every handle from this drive a distinct number.
        /// </summary>
        private long _handles;

        public TestServer Server { get; }
        public SoldaToServerService Service { get; }
        public VirtualDriveConfiguration Configuration { get; }
        public VirtualDriveEvents Events { get; } = new VirtualDriveEvents();
        public RaltezaHttpClient Client { get; }
        public string SessionId { get; }
        public VirtualDrive Drive { get; }
        public CBFS Cbfs => Drive.Cbfs;
        /// <summary>
        /// Texts dispatched by both the drive's controller and the service land here in arrival
        /// order. Tests search them for substrings.
        /// </summary>
        public List<string> Messages { get; } = new List<string>();
        public string ShareFolder => Path.Combine(Server.RootFolder, TestServer.ShareName);

        /// <summary>Mounts "S:" over the test server's share (or its root, for stacked shares); configure may change the drive's settings first.</summary>
        public MountedDrive(Action<VirtualDriveConfiguration> configure = null, bool apiWriteFile5 = false)
        {
            Server = TestServer.Start();
            Client = new RaltezaHttpClient(new HttpClient(), Server.BaseUrl);
            // The drive's own session comes from the same login call the tests use for a second
            // session. Each call returns a new id.
            SessionId = OtherSession();
            Service = SoldaToServerService.Create(Client, SessionId, new Version(Server.Settings.ServerVersion),
                SoldaToServerConfiguration.Create(60, 1, 1, false, 0, 2, false, apiWriteFile5, false, false), Events);
            Configuration = new VirtualDriveConfiguration
            {
                RootDrive = "SMB<mwdsep>" + TestServer.ShareName,
                ApiWriteFile5 = apiWriteFile5,
                ServerConfig = new MwdServerConfig2 { ServerVersion = Server.Settings.ServerVersion },
            };
            // Runs after the defaults are set and before the VirtualDrive is built. It can
            // therefore replace RootDrive, the file type lists, the size limit or StackedShares,
            // and the drive starts with them.
            configure?.Invoke(Configuration);
            Drive = new VirtualDrive(Service, Configuration, new IOServiceConfiguration(Repo.NewScratchFolder()), Events, new NoLogger());
            // The mounting point is chosen from StackedShares after configure has run. With
            // stacked shares the share name is empty and the server path is "dav", so the shares
            // themselves appear at the drive root.
            Drive.MountVirtualDrive(new VirtualDriveMountingPoint
            {
                // A drive of stacked shares shows the shares at its root.
                DriveLetter = "S:", Point = "S:",
                ShareName = Configuration.StackedShares == null ? TestServer.ShareName : string.Empty,
                ServerSharePath = Configuration.StackedShares == null ? "dav/" + TestServer.ShareName : "dav"
            });
            // The handlers are attached only after mounting, so messages dispatched during the
            // mount itself are not recorded.
            Drive.Controller.VirtualDriveEventDispatched += (s, e) => Messages.Add(e.Message);
            Service.VirtualDriveEventDispatched += (s, e) => Messages.Add(e.Message);
        }

        /// <summary>A new session of the test user, as another computer would hold it.</summary>
        public string OtherSession()
        {
            // Each call logs in again and returns the SessionId field of the reply, so a call made
            // during a test yields a session separate from the drive's own.
            return (string)Client.Get<JObject>(Request.CreateRequest("v1", "user", "Login2",
                $"username={Server.UserName}&password={Server.Password}"))["SessionId"];
        }

        /// <summary>A file in the share on the server's disk.</summary>
        public string OnServer(string drivePath) => Path.Combine(ShareFolder, drivePath.TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar));

        /// <summary>
        /// Raises CreateFile with the create disposition. The handle records the result code and
        /// contexts even on failure, so callers must check ResultCode before using it.
        /// </summary>
        public Handle Create(string path, int attributes = Normal, int access = ReadWriteAccess)
        {
            var handle = new Handle(this, path, Interlocked.Increment(ref _handles));
            var e = Cbfs.Raise(new CBFSCreateFileEventArgs
            {
                FileName = path, DesiredAccess = access, Attributes = attributes, NTCreateDisposition = FileCreate, HandleInfo = handle.HandleInfo
            });
            handle.Took(e.ResultCode, e.FileContext, e.HandleContext);
            return handle;
        }

        /// <summary>
        /// Raises OpenFile with the given access. Folders are opened by passing Directory as
        /// attributes.
        /// </summary>
        public Handle Open(string path, int access = ReadAccess, int attributes = Normal)
        {
            var handle = new Handle(this, path, Interlocked.Increment(ref _handles));
            var e = Cbfs.Raise(new CBFSOpenFileEventArgs
            {
                FileName = path, DesiredAccess = access, Attributes = attributes, HandleInfo = handle.HandleInfo
            });
            handle.Took(e.ResultCode, e.FileContext, e.HandleContext);
            return handle;
        }

        public CBFSGetFileInfoEventArgs GetFileInfo(string path) => Cbfs.Raise(new CBFSGetFileInfoEventArgs { FileName = path });

        /// <summary>A folder listing as Windows asks for it: one entry per call until none is found, then the close.</summary>
        public List<CBFSEnumerateDirectoryEventArgs> List(string directory, string mask = "*", int stopAfter = int.MaxValue)
        {
            var entries = new List<CBFSEnumerateDirectoryEventArgs>();
            IntPtr context = IntPtr.Zero;
            // stopAfter caps how many entries are collected. When the cap is reached, no further
            // step is raised, but the enumeration is still closed below.
            while (entries.Count < stopAfter)
            {
                var e = Cbfs.Raise(new CBFSEnumerateDirectoryEventArgs { DirectoryName = directory, Mask = mask, EnumerationContext = context });
                // Every step must succeed. A nonzero code fails the test at once, rather than
                // ending the listing as "not found".
                Assert.Equal(0, e.ResultCode);
                // The context returned by each step goes into the next one, so the driver
                // continues where it left off. IntPtr.Zero on the first call starts a new
                // enumeration.
                context = e.EnumerationContext;
                if (!e.FileFound) break;
                entries.Add(e);
            }

            // The close is always raised with the last context, even for an empty folder, so the
            // driver can release what the enumeration held.
            Cbfs.Raise(new CBFSCloseDirectoryEnumerationEventArgs { DirectoryName = directory, EnumerationContext = context });
            return entries;
        }

        public void Dispose()
        {
            try
            {
                // Tests that already unmounted leave Cbfs inactive, and then the unmount is
                // skipped.
                if (Cbfs?.Active == true) Drive.UnmountVirtualDrive();
            }
            finally
            {
                // In finally so the server is stopped even if unmounting throws.
                Server.Dispose();
            }
        }

        /// <summary>One open handle: the contexts the driver keeps for it and the calls made on it.</summary>
        public sealed class Handle
        {
            private readonly MountedDrive _drive;
            public string Path { get; }
            public long HandleInfo { get; }
            public int ResultCode { get; private set; }
            public IntPtr FileContext { get; private set; }
            public IntPtr HandleContext { get; private set; }

            public Handle(MountedDrive drive, string path, long handleInfo)
            {
                _drive = drive;
                Path = path;
                HandleInfo = handleInfo;
            }

            /// <summary>
            /// Overwrites the handle's state with the driver's reply. It is called once after
            /// Create or Open and again after Close.
            /// </summary>
            internal void Took(int resultCode, IntPtr fileContext, IntPtr handleContext)
            {
                ResultCode = resultCode;
                FileContext = fileContext;
                HandleContext = handleContext;
            }

            public int Write(long position, byte[] data)
            {
                // Allocates at least one byte, so a zero-length write still gets a buffer of its
                // own. The buffer is freed in finally.
                IntPtr buffer = Marshal.AllocHGlobal(Math.Max(data.Length, 1));
                try
                {
                    // The event carries a pointer, not an array, so the bytes are copied into
                    // unmanaged memory first.
                    Marshal.Copy(data, 0, buffer, data.Length);
                    var e = _drive.Cbfs.Raise(new CBFSWriteFileEventArgs
                    {
                        FileName = Path, Position = position, BytesToWrite = data.Length, Buffer = buffer,
                        HandleInfo = HandleInfo, FileContext = FileContext, HandleContext = HandleContext
                    });
                    // Returns the code instead of asserting it, because tests also check writes
                    // that must fail.
                    return e.ResultCode;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }

            public byte[] Read(long position, int count)
            {
                // Allocates at least one byte, so a zero count still gets a buffer of its own.
                IntPtr buffer = Marshal.AllocHGlobal(Math.Max(count, 1));
                try
                {
                    var e = _drive.Cbfs.Raise(new CBFSReadFileEventArgs
                    {
                        FileName = Path, Position = position, BytesToRead = count, Buffer = buffer,
                        FileContext = FileContext, HandleContext = HandleContext
                    });
                    // Reads must succeed. Only BytesRead bytes are returned, which can be fewer
                    // than count at the end of the file.
                    Assert.Equal(0, e.ResultCode);
                    var data = new byte[e.BytesRead];
                    Marshal.Copy(buffer, data, 0, data.Length);
                    return data;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }

            /// <summary>
            /// Returns the driver's code for the size change without asserting it.
            /// </summary>
            public int SetSize(long size) => _drive.Cbfs.Raise(new CBFSSetFileSizeEventArgs
            {
                FileName = Path, Size = size, HandleInfo = HandleInfo, FileContext = FileContext, HandleContext = HandleContext
            }).ResultCode;

            /// <summary>The last handle's close: cleanup, then close.</summary>
            public void Close(bool pendingDeletion = false)
            {
                // Cleanup is raised first. The close then uses the contexts cleanup returned,
                // since cleanup may change them.
                var cleanup = _drive.Cbfs.Raise(new CBFSCleanupFileEventArgs
                {
                    FileName = Path, HandleInfo = HandleInfo, FileContext = FileContext, HandleContext = HandleContext
                });
                var close = _drive.Cbfs.Raise(new CBFSCloseFileEventArgs
                {
                    FileName = Path, HandleInfo = HandleInfo, PendingDeletion = pendingDeletion,
                    FileContext = cleanup.FileContext, HandleContext = cleanup.HandleContext
                });
                // After Close, ResultCode and the contexts are those of the close event.
                Took(close.ResultCode, close.FileContext, close.HandleContext);
            }
        }
    }
}
