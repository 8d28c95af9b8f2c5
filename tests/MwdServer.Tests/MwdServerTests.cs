/*
 * Tests the client's server facade against a test server that each test starts and disposes, so
 * setting changes never carry over. Each test builds MwdServer instances, logs in where needed,
 * and checks both the facade's results and, for some calls, the files on disk under the server's
 * root folder. LoggedIn gives a facade with an active session. ShareFile puts a file straight into
 * the share's folder so that it exists before any call lists it.
 */
using AlviZa.MwdServerBLL;
using SoldaTo.Client.Windows.Desktop.BLL;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SoldaTo.Tests
{
    /// <summary>
    /// The client's server facade (MwdServer) against the server replacement, job by job.
    /// </summary>
    public class MwdServerTests
    {
        private static MwdServer LoggedIn(TestServer server, string serverVersion = null)
        {
            var mwd = new MwdServer(server.BaseUrl, false, serverVersion);
            // Result blocks until the login task finishes, so the facade is never returned before
            // its session is set.
            var user = mwd.Login(server.UserName, server.Password, "1.0.0.0", false).Result;
            Assert.False(string.IsNullOrEmpty(user.SessionId));
            return mwd;
        }

        /// <summary>
        /// Writes directly under RootFolder/ShareName and does not go through the facade, then
        /// returns the local path. Any file already there is overwritten.
        /// </summary>
        private static string ShareFile(TestServer server, string name, string text)
        {
            string path = Path.Combine(server.RootFolder, TestServer.ShareName, name);
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ServerCheck_GivesVersionAuthsAndLoginOptions()
        {
            using (var server = TestServer.Start())
            {
                // The settings must be changed before the facade is built, because Initialized and
                // ServerVersion are already set once the constructor returns.
                server.Settings.ServerVersion = "7.0.1.50";
                server.Settings.SupportedAuths.SAMLRequired = true;
                server.Settings.RequiresEmailAsUsername = true;

                var mwd = new MwdServer(server.BaseUrl, false, null);
                bool sslCertIssue = false;

                Assert.True(mwd.Initialized.Success);
                Assert.Equal("7.0.1.50", mwd.ServerVersion);
                // Exists sets the ref flag only for certificate trouble, so it starts as false.
                Assert.Equal(ServerState.Ok, mwd.Exists(ref sslCertIssue));
                Assert.True(mwd.GetSupportedAuths().SAMLRequired);
                Assert.True(mwd.RequiresEmailAsUsername());
                Assert.True(mwd.SupportsMultipleDriveLetters());

                // A server that gives no version counts as the oldest one.
                server.Settings.ServerVersion = "";
                // A new facade is needed, because the old one keeps the version it read when it
                // was built. An empty version from the server is reported as "0".
                mwd = new MwdServer(server.BaseUrl, false, null);
                Assert.True(mwd.Initialized.Success);
                Assert.Equal("0", mwd.ServerVersion);
            }
        }

        [Fact]
        public void ServerCheck_NoServerAtTheAddress_IsAnError()
        {
            // FreePort gives a port with nothing listening on it, so the check in the constructor
            // fails with the fixed message below.
            var mwd = new MwdServer("http://127.0.0.1:" + SoldaTo.Stubs.Server.FileServer.FreePort(), false, null);
            bool sslCertIssue = false;

            Assert.False(mwd.Initialized.Success);
            Assert.Equal("Server can not be reached", mwd.Initialized.Message);
            Assert.Equal(ServerState.Error, mwd.Exists(ref sslCertIssue));
            // The address is plain http, so a failed connection must not be reported as a
            // certificate issue.
            Assert.False(sslCertIssue);
        }

        [Fact]
        public void Login_GivesSession_WrongPasswordGivesTheServersError()
        {
            using (var server = TestServer.Start())
            {
                // This facade is not logged in yet. Login stores the session on the facade only
                // when the login succeeds.
                var mwd = new MwdServer(server.BaseUrl, false, null);

                // A refused login returns an empty session id rather than null, and carries the
                // server's message in ErrorMessage.
                var refused = mwd.Login(server.UserName, "wrong", "1.0.0.0", false).Result;
                Assert.Equal("", refused.SessionId);
                Assert.Contains("Unable to login to web service", refused.ErrorMessage);

                var user = mwd.Login(server.UserName, server.Password, "1.0.0.0", false).Result;
                // After a successful login, the facade itself holds the same session id, which
                // later calls send.
                Assert.Equal(user.SessionId, mwd.SessionId);
                Assert.Equal(server.UserName, user.sAMAccountName);
                Assert.True(mwd.CheckIfSessionActive(user.SessionId));
            }
        }

        [Fact]
        public void ServerConfig_GivesSharesTypesAndLimits_RootListsTheShares()
        {
            using (var server = TestServer.Start())
            {
                server.Settings.BlockedFileTypes = new[] { ".exe" };
                server.Settings.MapDriveClientFileSizeLimit = 10;
                var mwd = new MwdServer(server.BaseUrl, false, null);
                // Without a session the config call fails; it is not refused by the client
                // beforehand.
                Assert.False(mwd.GetServerConfig2(false).IsSuccess);
                mwd.Login(server.UserName, server.Password, "1.0.0.0", false).Wait();

                var config = mwd.GetServerConfig2(false, false, mwd.SupportsOneDriveSharePointShares);
                // An empty path lists the top level, which holds the shares and not folders inside
                // them.
                var root = mwd.FolderGetChildren("").Result;

                Assert.True(config.IsSuccess);
                // The default server has exactly one share, mapped to "S:".
                var share = Assert.Single(config.mwdShares);
                Assert.Equal("S:", share.DriveLetter);
                Assert.Equal(TestServer.ShareName, share.SharePath);
                Assert.Equal(new[] { ".exe" }, config.blockedFileTypes);
                Assert.Equal(10, config.MapDriveClientFileSizeLimit);
                Assert.True(root.Success);
                Assert.Equal(TestServer.ShareName, Assert.Single(root.Result).Name);
            }
        }

        [Fact]
        public void Folders_CreateListMoveDelete()
        {
            using (var server = TestServer.Start())
            {
                var mwd = LoggedIn(server);

                // FolderCreateDirectory takes the parent path and the new name separately. Other
                // calls take full paths with forward slashes.
                Assert.True(mwd.FolderCreateDirectory("Share", "Docs"));
                Assert.True(mwd.FolderGetDirectoryInfo("Share/Docs").IsFolder);
                Assert.True(mwd.FolderMoveDirectory("Share/Docs", "Share/Papers"));
                Assert.Equal(new[] { "Papers" }, mwd.FolderGetChildren("Share").Result.Result.Select(f => f.Name));
                Assert.True(mwd.FolderDeleteDirectory("Share/Papers"));
                // The trailing backslash names the same folder as "Share", which is now empty
                // again.
                Assert.Empty(mwd.FolderGetChildren("Share\\").Result.Result);
            }
        }

        [Fact]
        public void Files_WriteReadInfoMoveCopyDelete()
        {
            using (var server = TestServer.Start())
            {
                var mwd = LoggedIn(server);
                byte[] content = Encoding.UTF8.GetBytes("hello world");

                Assert.True(mwd.FileCreateFile("Share/a.txt"));
                // Writes all 11 bytes of "hello world" at offset 0 and returns the file's info,
                // whose length must be 11.
                var written = mwd.FileWriteFile2("Share/a.txt", 0, content.Length, content, false);
                Assert.Equal(content.Length, written.Length);
                Assert.True(written.LastWriteTimeUtc > DateTime.UtcNow.AddMinutes(-5));
                // Reads 5 bytes from offset 6 of "hello world", which gives "world".
                Assert.Equal("world", Encoding.UTF8.GetString(mwd.FileReadFile("Share/a.txt", 6, 5)));
                // Truncating to 5 bytes leaves "hello". The copy is made after the truncation and
                // the move, so c.txt holds "hello".
                Assert.True(mwd.FileSetLength("Share/a.txt", 5));
                Assert.Equal(5, mwd.FileGetFileInfo("Share/a.txt").Length);
                Assert.True(mwd.FileMoveFile2("Share/a.txt", "Share/b.txt").Exists);
                mwd.FileSaveCopy("Share/b.txt", "Share/c.txt");
                Assert.True(mwd.FileDeleteFile("Share/b.txt"));

                // A missing file gives null and does not throw.
                Assert.Null(mwd.FileGetFileInfo("Share/b.txt"));
                Assert.Equal("hello", System.IO.File.ReadAllText(Path.Combine(server.RootFolder, TestServer.ShareName, "c.txt")));
                Assert.True(mwd.FolderCreateDirectory("Share", "Docs"));
                // Returns the name of the new file, which carries the extension that was asked
                // for.
                Assert.EndsWith(".docx", mwd.FileCreateOfficeFile("Share/Docs", "docx"));
            }
        }

        [Fact]
        public void Locks_HeldByOneSession_NotAskedOfServersWithoutTheLockApi()
        {
            using (var server = TestServer.Start())
            {
                // The file is put on disk first, because locking needs an existing file.
                ShareFile(server, "a.docx", "x");
                var first = LoggedIn(server);
                // Two sessions of the same user: the lock taken by the first is visible to the
                // second.
                var second = LoggedIn(server);
                var old = LoggedIn(server, "5.2.0.0");

                Assert.True(first.FileLockFile("Share/a.docx"));
                Assert.True(second.FileIsLocked("Share/a.docx"));
                Assert.True(first.FileUnlockFile("Share/a.docx"));
                Assert.False(second.FileIsLocked("Share/a.docx"));
                // The facade made with the lower version returns false and takes no lock, so the
                // second session still sees the file unlocked.
                Assert.False(old.FileLockFile("Share/a.docx"));
                Assert.False(second.FileIsLocked("Share/a.docx"));
            }
        }

        [Fact]
        public void ShareLinkViewerOneTimePasswordAndLogo()
        {
            using (var server = TestServer.Start())
            {
                ShareFile(server, "a.pdf", "x");
                var mwd = LoggedIn(server);

                Assert.False(mwd.FileGetPublicShareSettings("Share/a.pdf").IsShared);
                // The 7 passed here shows up as an expiry more than six days ahead. The returned
                // link is the one the share settings later report.
                string link = mwd.FileShareFile("Share/a.pdf", false, true, false, "", 7, 0);
                var settings = mwd.FileGetPublicShareSettings("Share/a.pdf");

                Assert.True(settings.IsShared);
                Assert.Equal(link, settings.Link);
                Assert.True(settings.ExpiresOnUtc > DateTime.UtcNow.AddDays(6));
                Assert.Contains(".pdf", mwd.GetViewerSupportedFileTypes());
                Assert.NotEqual("", mwd.GenerateOneTimePassword(mwd.SessionId));
                Assert.NotEqual("", mwd.GetFileId());
                // The logo must match exactly what the stub server serves.
                Assert.Equal(SoldaTo.Stubs.Server.ServerRoutes.Logo(), mwd.GetServerLogo());
            }
        }

        [Fact]
        public void LogOff_EndsTheSessionOnTheServer()
        {
            using (var server = TestServer.Start())
            {
                var mwd = LoggedIn(server);
                string sessionId = mwd.SessionId;

                // LogOff also clears the local session id to "".
                Assert.True(mwd.LogOff());
                Assert.Equal("", mwd.SessionId);
                Assert.False(mwd.CheckIfSessionActive(sessionId));
                // Restoring the ended id checks the server side: the listing is refused with
                // "SessionIsExpired".
                mwd.SessionId = sessionId;
                var listing = mwd.FolderGetChildren("").Result;
                Assert.False(listing.Success);
                Assert.Equal("SessionIsExpired", listing.Message);
            }
        }

        [Fact]
        public void ServerCall_LogsInAgainOnAnError_ButNotForAnEndedSession()
        {
            using (var server = TestServer.Start())
            {
                var mwd = LoggedIn(server);
                string sessionId = mwd.SessionId;

                // Deleting outside a share is refused; the call is retried once with a new session.
                Assert.ThrowsAny<Exception>(() => mwd.ServerCall(() => mwd.FileDeleteFile("Share")));
                Assert.NotEqual(sessionId, mwd.SessionId);

                string renewed = mwd.SessionId;
                mwd.LogOff();
                mwd.SessionId = renewed;
                // For an ended session ServerCall does not log in again. It throws "Session is
                // expired!" and leaves the session id as it was.
                var ended = Assert.ThrowsAny<Exception>(() => mwd.ServerCall(() => mwd.FileDeleteFile("Share/a.txt")));
                Assert.Equal("Session is expired!", ended.Message);
                Assert.Equal(renewed, mwd.SessionId);
            }
        }
    }
}
