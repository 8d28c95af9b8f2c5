/*
 * xUnit tests drive the client's Api.File and Api.Directory calls against a TestServer started
 * fresh for each case. Each test then checks the outcome directly on the server's disk, where a
 * path such as "dav/Share/x" lands under RootFolder\ShareName\x. OnServer builds those local
 * paths, and Model writes the upload content to a scratch file and describes the upload. Most
 * tests dispose the server at the end of their using block. The last test, on purpose, calls the
 * session after the server is gone to see the failure text and reachability check.
 */
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AlviZa.FileTransferBLL.UploadBLL;
using AlviZa.HttpClientBLL.Exceptions;
using AlviZa.RaltezaServerBLL;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;
using SoldaTo.Tests;
using Xunit;

namespace AlviZa.Tests
{
    /// <summary>The jobs of SoldaToServerService's Api.File and Api.Directory against the server replacement.</summary>
    public class ServerApiTests
    {
        /// <summary>
        /// The share folder on disk, followed by any sub-parts. For example, OnServer(server,
        /// "Moved", "f.txt") gives RootFolder\ShareName\Moved\f.txt, and with no parts it gives the
        /// share folder itself, which the create/move/delete test checks for emptiness.
        /// </summary>
        private static string OnServer(TestServer server, params string[] parts)
        {
            return Path.Combine(new[] { server.RootFolder, TestServer.ShareName }.Concat(parts).ToArray());
        }

        [Fact]
        public void ListsAFolder()
        {
            using (var server = TestServer.Start())
            {
                Directory.CreateDirectory(OnServer(server, "Docs"));
                File.WriteAllText(OnServer(server, "a.txt"), "hello");

                // The trailing slash on "dav/Share/" asks for the share's own children, the same
                // folder OnServer maps to.
                var children = new Session(server).Service.Api.Directory.GetChildren("dav/Share/");

                // "hello" is 5 bytes, so the entry's Length is the file's size in bytes.
                Assert.Equal(5, children.Single(x => x.Name == "a.txt").Length);
                var folder = children.Single(x => x.Name == "Docs");
                Assert.True(folder.IsFolder);
                // A folder must report both the IsFolder flag and the Directory attribute; the
                // test asserts both.
                Assert.True(folder.Attributes.HasFlag(FileAttributes.Directory));
            }
        }

        [Fact]
        public void ReadsAFileInRanges()
        {
            using (var server = TestServer.Start())
            {
                File.WriteAllText(OnServer(server, "digits.txt"), "0123456789");
                var api = new Session(server).Service.Api;

                // Offset 3 and count 4 over "0123456789" give bytes 3 to 6, which is "3456".
                Assert.Equal("3456", Encoding.ASCII.GetString(api.File.ReadFile("dav/Share/digits.txt", 3, 4, TimeSpan.FromSeconds(10))));
                // Offset 8 with count 10 asks for 8 bytes past the end. Only the two remaining
                // bytes, "89", come back rather than an error.
                Assert.Equal("89", Encoding.ASCII.GetString(api.File.ReadFile("dav/Share/digits.txt", 8, 10, TimeSpan.FromSeconds(10))));
            }
        }

        [Fact]
        public void WritesAFileWithWriteFile3()
        {
            using (var server = TestServer.Start())
            {
                byte[] content = Encoding.UTF8.GetBytes("written in one call");
                var model = Model(content, isSMB: false);

                // A session with apiWriteFile5 off writes the whole content in one WriteFile call.
                // The bytes on the server's disk must then match it exactly.
                new Session(server, apiWriteFile5: false).Service.Api.File.WriteFile(model, content, 0, content.Length);

                Assert.Equal(content, File.ReadAllBytes(OnServer(server, "up.bin")));
            }
        }

        /// <summary>WriteFileApi picks Write_5 for SMB files, else Write_6a (this server supports asynchronous writes).</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WritesAFileWithTheStartWriteEndProtocol(bool isSMB)
        {
            using (var server = TestServer.Start())
            {
                // 3 × 1024 × 1024 + 17 = 3,145,745 bytes, so the length is not a whole number of
                // MiB and ends in a 17-byte remainder. The fixed seed 5 gives the same content on
                // every run.
                var content = new byte[3 * 1024 * 1024 + 17];
                new Random(5).NextBytes(content);
                var model = Model(content, isSMB);
                var file = new Session(server, apiWriteFile5: true).Service.Api.File;

                // ArrayPool.Rent can hand back a longer array than asked for, so the count passed
                // to WriteFile, not the array's length, says how much is data.
                byte[] data = ArrayPool<byte>.Shared.Rent(content.Length);
                Buffer.BlockCopy(content, 0, data, 0, content.Length);
                file.WriteFile(model, data, 0, content.Length);
                // A second call with a count of zero follows the data. The server file is only
                // compared after both calls have returned.
                file.WriteFile(model, ArrayPool<byte>.Shared.Rent(16), 0, 0);

                // The model's failure counter must still be zero after the whole exchange, besides
                // the bytes matching.
                Assert.Equal(0, model.FailureCount);
                Assert.Equal(content, File.ReadAllBytes(OnServer(server, "up.bin")));
            }
        }

        [Fact]
        public void CreatesMovesAndDeletesAFileAndAFolder()
        {
            using (var server = TestServer.Start())
            {
                var api = new Session(server).Service.Api;

                // One session walks a folder and a file through create, move and delete. The
                // on-disk checks show that each move left nothing at its source.
                Assert.True(api.Directory.CreateDirectory("dav/Share/New"));
                api.Directory.MoveDirectory("dav/Share/New", "dav/Share/Moved");
                Assert.True(api.File.CreateFile("dav/Share/Moved/f.txt").Exists);
                api.File.MoveFile("dav/Share/Moved/f.txt", "dav/Share/g.txt");
                Assert.True(File.Exists(OnServer(server, "g.txt")));
                Assert.False(File.Exists(OnServer(server, "Moved", "f.txt")));

                api.File.DeleteFile("dav/Share/g.txt");
                api.Directory.DeleteDirectory("dav/Share/Moved");
                // After both deletes the share folder on disk must hold no entry at all.
                Assert.Empty(Directory.GetFileSystemEntries(OnServer(server)));
            }
        }

        [Fact]
        public void MovingAMissingFileFails()
        {
            using (var server = TestServer.Start())
            {
                var api = new Session(server).Service.Api;

                // ThrowsAny accepts any exception type, so the test only requires that moving a
                // file that is not there fails somehow.
                Assert.ThrowsAny<Exception>(() => api.File.MoveFile("dav/Share/none.txt", "dav/Share/other.txt"));
            }
        }

        [Fact]
        public void LocksAndUnlocksAFile()
        {
            using (var server = TestServer.Start())
            {
                File.WriteAllText(OnServer(server, "doc.docx"), "x");
                // Two Session objects against one server act as two separate sessions, so a lock
                // taken by one shows as another session's lock to the other.
                var mine = new Session(server).Service.Api.File;
                var other = new Session(server).Service.Api.File;

                Assert.True(mine.LockFile("dav/Share/doc.docx", false).LockedByMySessionId);
                Assert.True(other.IsFileLocked("dav/Share/doc.docx").LockedByOtherSessionId);

                mine.UnlockFile("dav/Share/doc.docx");
                // After UnlockFile the second session no longer sees the file as locked by someone
                // else.
                Assert.False(other.IsFileLocked("dav/Share/doc.docx").LockedByOtherSessionId);
            }
        }

        [Fact]
        public void ReportsTheFreeSpace()
        {
            using (var server = TestServer.Start())
            {
                // The volume is named as provider type, "<mwdsep>", then share name.
                var space = new Session(server).Service.Api.Directory.GetVolumeSize("Local<mwdsep>Share");

                var drive = new DriveInfo(Path.GetPathRoot(server.RootFolder));
                // The total must equal that of the real drive holding RootFolder, so the figures
                // come from the host disk. IsDefault being false shows the answer is not an empty
                // result.
                Assert.Equal(drive.TotalSize, space.TotalNumberOfBytes);
                Assert.False(space.IsDefault());
            }
        }

        [Fact]
        public void AnExpiredSessionRaisesTheSessionExpiredPath()
        {
            using (var server = TestServer.Start())
            {
                // The session uses the fixed id "ended", which the assertions below treat as an
                // expired session.
                var session = new Session(server, apiWriteFile5: true, sessionId: "ended");
                // The expiry event may fire after WriteFile has returned, so the test waits on it
                // for up to 10 seconds instead of reading a flag once.
                var expired = new ManualResetEventSlim();
                string notice = null;
                session.Events.SessionIsExpired += _ => expired.Set();
                session.Service.VirtualDriveEventDispatched += (_, e) => notice = e.Message;
                byte[] content = Encoding.UTF8.GetBytes("never saved");
                var model = Model(content, isSMB: false);
                byte[] data = ArrayPool<byte>.Shared.Rent(content.Length);

                // A cancelled write ends by telling the Windows shell (shell32) that the folder
                // changed; there is no shell32 here.
                try
                {
                    session.Service.Api.File.WriteFile(model, data, 0, content.Length);
                }
                catch (DllNotFoundException)
                {
                }

                Assert.True(expired.Wait(TimeSpan.FromSeconds(10)));
                // The dispatcher event must carry this exact message text.
                Assert.Equal("Session is expired!", notice);
                Assert.True(model.Cancelled);
                Assert.True(session.Client.IsSessionExpired);
                // The cancelled write must leave no up.bin on the server.
                Assert.False(File.Exists(OnServer(server, "up.bin")));
            }
        }

        [Fact]
        public void AnExpiredSessionStillCountsAsAReachableServer()
        {
            using (var server = TestServer.Start())
            {
                var session = new Session(server, sessionId: "ended");

                // With the "ended" session, a file call is refused with the client's HTTP
                // exception.
                Assert.Throws<RaltezaHttpClientException>(() => session.Service.Api.File.GetFileInfo("dav/Share"));
                // The same client still counts the server as accessible, because an answer from
                // the server, even a refusal, means it can be reached.
                Assert.True(new RaltezaServerService(session.Client, "ended").IsServerAccessible());
            }
        }

        /// <summary>The drive's handlers read this text as "server not available".</summary>
        [Fact]
        public void AServerThatIsGoneAnswersNotAvailable()
        {
            Session session;
            using (var server = TestServer.Start())
            {
                // The session outlives the server: the using block disposes the server before any
                // call is made.
                session = new Session(server);
            }

            var error = Assert.Throws<RaltezaHttpClientException>(() => session.Service.Api.File.GetFileInfo("dav/Share"));
            Assert.Contains("An error occurred while sending the request", error.Message);
            // With nothing answering, IsServerAccessible gives false, unlike the refusal in the
            // test above.
            Assert.False(new RaltezaServerService(session.Client, session.SessionId).IsServerAccessible());
        }

        /// <summary>
        /// Writes the content to up.bin in a fresh scratch folder so the upload reads it from local
        /// disk. It points the model at dav/Share/up.bin, which OnServer(server, "up.bin") finds on
        /// disk afterwards. FileLen is the full content length, and IsSMB is passed through from
        /// the caller.
        /// </summary>
        private static FileUploadModel Model(byte[] content, bool isSMB)
        {
            string local = Path.Combine(Repo.NewScratchFolder(), "up.bin");
            File.WriteAllBytes(local, content);
            return new FileUploadModel
            {
                LocalFilePath = local,
                ServerFilePath = "dav/Share/up.bin",
                DriveLetterPath = @"S:\up.bin",
                FileLen = content.Length,
                IsSMB = isSMB
            };
        }
    }
}
