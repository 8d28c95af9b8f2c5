/*
 * Exercises the virtual drive end to end: each test builds a MountedDrive, puts files straight
 * into the share folder through OnServer, then raises the driver's events on drive.Cbfs in the
 * order Windows would and checks the result codes and what the server then holds. Most tests list
 * a folder through the drive before they open, create or delete in it. Open and Create return
 * handles that carry the file and handle contexts which later events such as rename, delete and
 * set-attributes must be given. Handles are closed before the server side is checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AlviZa.FileTransferBLL.DownloadBLL;
using callback.CBFSConnect;
using Xunit;

namespace SoldaTo.Tests
{
    /// <summary>
    /// The drive's jobs, each through VirtualDrive on the CBFS stand-in against the server
    /// replacement, with the driver's events raised as Windows raises them on a program's calls.
    /// </summary>
    public class VirtualDriveTests
    {
        /// <summary>
        /// Polls up to 100 times, 50 ms apart, so a background change has about five seconds to
        /// show; the final Assert.True evaluates the condition once more, so one that turns true
        /// during the last sleep still passes and one that never does fails the test.
        /// </summary>
        private static void Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void MountsTheShareReportsItsVolumeAndUnmounts()
        {
            // The using block disposes the MountedDrive even when an assertion fails part-way
            // through.
            using (var drive = new MountedDrive())
            {
                Assert.True(drive.Cbfs.Active);
                Assert.Equal(new[] { "S:" }, drive.Cbfs.MountingPoints);
                Assert.Equal("{3DF4EED5-7CEE-422B-8933-4A9AF145B60B}", drive.Cbfs.ProductGuid);
                // A volume query is answered by raising its event and reading the field the
                // drive's handler filled in.
                Assert.Equal("Folder Drive", drive.Cbfs.Raise(new CBFSGetVolumeLabelEventArgs()).Buffer);
                Assert.Equal(305419896, drive.Cbfs.Raise(new CBFSGetVolumeIdEventArgs()).VolumeId);

                // The size comes from the server in the background; later calls report it.
                var disk = new DriveInfo(Path.GetPathRoot(drive.ShareFolder));
                // The size is reported in 512-byte sectors, so a disk of 1,000,204,886,016 bytes
                // must report 1,953,525,168 sectors; integer division drops any partial sector on
                // both sides.
                Eventually(() => drive.Cbfs.Raise(new CBFSGetVolumeSizeEventArgs()).TotalSectors == disk.TotalSize / 512);

                // Unmounting explicitly, before the using block ends, is what lets the next three
                // checks see the driver's state after an unmount.
                drive.Drive.UnmountVirtualDrive();
                Assert.False(drive.Cbfs.Active);
                Assert.Empty(drive.Cbfs.MountingPoints);
                Assert.False(drive.Cbfs.StorageCreated);
            }
        }

        [Fact]
        public void ListsAFolderWithMaskRestartAndTheFileRules()
        {
            // The lambda changes the configuration before the drive mounts: .bat is blocked and
            // files over 100 bytes exceed the download limit, and both show up as placeholders in
            // the listing below.
            using (var drive = new MountedDrive(c =>
                   {
                       c.BlockedFileTypesList = new[] { ".bat" };
                       c.MaximumAllowedFileSize = 100;
                   }))
            {
                Directory.CreateDirectory(drive.OnServer(@"\docs"));
                File.WriteAllText(drive.OnServer(@"\docs\a.txt"), "hello");
                File.WriteAllText(drive.OnServer(@"\docs\b.txt"), "world!");
                File.WriteAllText(drive.OnServer(@"\docs\run.bat"), "echo");
                // 200 bytes is over the 100-byte limit set above, so big.txt must not be listed
                // under its own name.
                File.WriteAllBytes(drive.OnServer(@"\docs\big.txt"), new byte[200]);
                Directory.CreateDirectory(drive.OnServer(@"\docs\sub"));

                // Keys are the listed names, so a name listed twice would make ToDictionary throw
                // and fail the test.
                var all = drive.List(@"\docs").ToDictionary(e => e.FileName, e => e);
                // Refused files are not hidden but renamed to a bracketed reason, the original
                // name and .txt; ordinal order puts '[' (0x5B) before lowercase letters, which
                // fixes the expected sequence.
                Assert.Equal(new[] { "[blocked file type][run.bat].txt", "[exceeded max download size][big.txt].txt", "a.txt", "b.txt", "sub" },
                    all.Keys.OrderBy(k => k, StringComparer.Ordinal));
                // a.txt keeps its real 5-byte size, while both placeholders report 0.
                Assert.Equal(5, all["a.txt"].Size);
                Assert.Equal(0, all["[blocked file type][run.bat].txt"].Size);
                Assert.Equal(0, all["[exceeded max download size][big.txt].txt"].Size);
                // 0x10 is the Windows directory attribute bit, so the mask checks that sub is
                // listed as a folder.
                Assert.Equal(0x10, all["sub"].Attributes & 0x10);

                // A mask, and a restart that lists again from the first entry.
                Assert.Equal(new[] { "b.txt" }, drive.List(@"\docs", "b*").Select(e => e.FileName));
                // With no EnumerationContext the event starts a new enumeration; the context it
                // returns is passed back so the next event continues from there.
                var first = drive.Cbfs.Raise(new CBFSEnumerateDirectoryEventArgs { DirectoryName = @"\docs", Mask = "*.txt" });
                var second = drive.Cbfs.Raise(new CBFSEnumerateDirectoryEventArgs { DirectoryName = @"\docs", Mask = "*.txt", EnumerationContext = first.EnumerationContext });
                // Restart with the existing context must go back to the first matching entry.
                var again = drive.Cbfs.Raise(new CBFSEnumerateDirectoryEventArgs { DirectoryName = @"\docs", Mask = "*.txt", EnumerationContext = second.EnumerationContext, Restart = true });
                Assert.Equal(first.FileName, again.FileName);
                // Two .txt names match, so a second event that started over instead of advancing
                // would fail here.
                Assert.NotEqual(first.FileName, second.FileName);
                // The enumeration is closed with the context from the last event; 0 is success.
                Assert.Equal(0, drive.Cbfs.Raise(new CBFSCloseDirectoryEnumerationEventArgs { DirectoryName = @"\docs", EnumerationContext = again.EnumerationContext }).ResultCode);

                var info = drive.GetFileInfo(@"\docs\b.txt");
                Assert.True(info.FileExists);
                Assert.Equal(6, info.Size);
                // Past its refresh interval a cached file is asked for again.
                File.WriteAllText(drive.OnServer(@"\docs\b.txt"), "world, again!");
                // Sleeping half a second past FileDownloader.FileCacheTimeout (in seconds, as
                // FromSeconds shows) makes the cached entry for b.txt stale, so the next query
                // returns 13 bytes instead of the cached 6.
                Thread.Sleep(TimeSpan.FromSeconds(FileDownloader.FileCacheTimeout + 0.5));
                Assert.Equal(13, drive.GetFileInfo(@"\docs\b.txt").Size);
                Assert.True(drive.GetFileInfo(@"\docs").FileExists);
                // A missing name comes back as FileExists false rather than as a failure.
                Assert.False(drive.GetFileInfo(@"\docs\none.txt").FileExists);
            }
        }

        [Fact]
        public void OpensAndReadsAFile()
        {
            using (var drive = new MountedDrive())
            {
                // 3 MiB plus 123 bytes is 3,145,851 bytes: larger than the 2 MiB read below, and
                // not a multiple of 4096, so the last read is short.
                var content = new byte[3 * 1024 * 1024 + 123];
                // A fixed seed gives the same bytes on every run.
                new Random(1).NextBytes(content);
                File.WriteAllBytes(drive.OnServer(@"\data.bin"), content);
                // The root is listed before the open, the same order the other tests keep for
                // files written straight on the server.
                drive.List(@"\");

                var handle = drive.Open(@"\data.bin");
                Assert.Equal(0, handle.ResultCode);
                // A small read of a large file is one ranged server request.
                Assert.Equal(content.Skip(1000).Take(512), handle.Read(1000, 512));
                // A large read downloads the file into the cache.
                Assert.Equal(content.Take(2 * 1024 * 1024), handle.Read(0, 2 * 1024 * 1024));
                // 4096 bytes asked for at offset 3 MiB run past the end, so only the last 123
                // bytes come back, and they must equal the file's tail.
                Assert.Equal(content.Skip(3 * 1024 * 1024), handle.Read(3 * 1024 * 1024, 4096));
                handle.Close();
                // ResultCode is checked again after Close, so the close itself must succeed.
                Assert.Equal(0, handle.ResultCode);
            }
        }

        /// <summary>
        /// Runs once with apiWriteFile5 off and once on; both runs must leave the same bytes on the
        /// server.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CreatesAndWritesAFileThatTheServerThenHolds(bool apiWriteFile5)
        {
            using (var drive = new MountedDrive(apiWriteFile5: apiWriteFile5))
            {
                drive.List(@"\");
                byte[] first = Encoding.UTF8.GetBytes("first part, ");
                byte[] second = Encoding.UTF8.GetBytes("second part");

                var handle = drive.Create(@"\new.txt");
                Assert.Equal(0, handle.ResultCode);
                Assert.Equal(0, handle.Write(0, first));
                // The second write starts at first.Length, 12, right after "first part, ".
                Assert.Equal(0, handle.Write(first.Length, second));
                handle.Close();

                // The server copy is read right after Close, so the written content must be on the
                // server by the time the handle has closed.
                Assert.Equal("first part, second part", File.ReadAllText(drive.OnServer(@"\new.txt")));
                // 12 + 11 = 23 bytes, and the drive's own view must report that size too.
                Assert.Equal(first.Length + second.Length, drive.GetFileInfo(@"\new.txt").Size);
            }
        }

        [Fact]
        public void RenamesMovesDeletesAndSetsSizeAndAttributesOfFilesAndFolders()
        {
            using (var drive = new MountedDrive())
            {
                Directory.CreateDirectory(drive.OnServer(@"\old"));
                Directory.CreateDirectory(drive.OnServer(@"\target"));
                File.WriteAllText(drive.OnServer(@"\old\a.txt"), "0123456789");
                drive.List(@"\");
                drive.List(@"\old");
                drive.List(@"\target");

                // Size and attributes of a file opened for writing.
                var file = drive.Open(@"\old\a.txt", MountedDrive.ReadWriteAccess);
                Assert.Equal(0, file.ResultCode);
                // SetSize(4) cuts the 10-character content down to "0123", which the server holds
                // after the close.
                Assert.Equal(0, file.SetSize(4));
                // Attributes go through the same handle's info and contexts; ReadOnly | Archive is
                // 0x01 | 0x20 = 0x21.
                Assert.Equal(0, drive.Cbfs.Raise(new CBFSSetFileAttributesEventArgs
                {
                    FileName = file.Path, Attributes = (int)(FileAttributes.ReadOnly | FileAttributes.Archive),
                    HandleInfo = file.HandleInfo, FileContext = file.FileContext, HandleContext = file.HandleContext
                }).ResultCode);
                file.Close();
                Assert.Equal("0123", File.ReadAllText(drive.OnServer(@"\old\a.txt")));
                // The server API names the file with forward slashes under dav/Share, unlike the
                // drive's backslashed paths.
                Assert.True(drive.Service.Api.File.GetFileInfo("dav/Share/old/a.txt").Attributes.HasFlag(FileAttributes.ReadOnly));

                // A rename of the file, then a move of its folder into another.
                var rename = drive.Open(@"\old\a.txt", MountedDrive.DeleteAccess);
                // A rename needs a handle opened for delete access, whose FileContext goes with
                // the old and new names.
                Assert.Equal(0, drive.Cbfs.Raise(new CBFSRenameOrMoveFileEventArgs { FileName = @"\old\a.txt", NewFileName = @"\old\b.txt", FileContext = rename.FileContext }).ResultCode);
                rename.Close();
                var folder = drive.Open(@"\old", MountedDrive.DeleteAccess, MountedDrive.Directory);
                // Moving \old to \target\moved carries its contents, the renamed b.txt, along with
                // it.
                Assert.Equal(0, drive.Cbfs.Raise(new CBFSRenameOrMoveFileEventArgs { FileName = @"\old", NewFileName = @"\target\moved", FileContext = folder.FileContext }).ResultCode);
                folder.Close();
                Assert.Equal(new[] { "moved" }, drive.List(@"\target").Select(e => e.FileName));
                Assert.Equal("0123", File.ReadAllText(drive.OnServer(@"\target\moved\b.txt")));
                Assert.False(System.IO.Directory.Exists(drive.OnServer(@"\old")));

                // A folder move that the server refuses, onto a name it already holds, fails.
                Directory.CreateDirectory(drive.OnServer(@"\taken"));
                var refused = drive.Open(@"\target", MountedDrive.DeleteAccess, MountedDrive.Directory);
                Assert.NotEqual(0, drive.Cbfs.Raise(new CBFSRenameOrMoveFileEventArgs { FileName = @"\target", NewFileName = @"\taken", FileContext = refused.FileContext }).ResultCode);
                refused.Close();

                // A folder that is not empty may not be deleted; once emptied it may.
                drive.List(@"\target");
                drive.List(@"\target\moved");
                // b.txt is still inside, so Delete reports false and nothing is removed.
                Assert.False(Delete(drive, @"\target\moved", MountedDrive.Directory));
                Assert.True(Delete(drive, @"\target\moved\b.txt", MountedDrive.Normal));
                Assert.True(Delete(drive, @"\target\moved", MountedDrive.Directory));
                Assert.False(System.IO.Directory.Exists(drive.OnServer(@"\target\moved")));
                // The deleted file is gone from the drive's view as well, not only from the server
                // folder.
                Assert.False(drive.GetFileInfo(@"\target\moved\b.txt").FileExists);
            }
        }

        [Fact]
        public void AFileMovedIntoAnotherFolderUnderANewNameIsListedThereUnderThatNameOnly()
        {
            using (var drive = new MountedDrive())
            {
                Directory.CreateDirectory(drive.OnServer(@"\newdir"));
                File.WriteAllText(drive.OnServer(@"\renamed.txt"), "text");
                drive.List(@"\");
                drive.List(@"\newdir");

                var move = drive.Open(@"\renamed.txt", MountedDrive.DeleteAccess);
                // One event changes both the folder and the name.
                Assert.Equal(0, drive.Cbfs.Raise(new CBFSRenameOrMoveFileEventArgs { FileName = @"\renamed.txt", NewFileName = @"\newdir\moved.txt", FileContext = move.FileContext }).ResultCode);
                move.Close();

                // The server folder holds only moved.txt, so no copy is left behind under the old
                // name.
                Assert.Equal(new[] { "moved.txt" }, System.IO.Directory.GetFiles(drive.OnServer(@"\newdir")).Select(Path.GetFileName));
                // The drive's listing of \newdir must agree with the server, with no entry under
                // renamed.txt.
                Assert.Equal(new[] { "moved.txt" }, drive.List(@"\newdir").Select(e => e.FileName));
            }
        }

        /// <summary>Windows' delete: open for delete, ask whether it may go, and delete on the close.</summary>
        private static bool Delete(MountedDrive drive, string path, int attributes)
        {
            // Opening with DeleteAccess and the given attributes, MountedDrive.Directory for
            // folders or Normal for files, gives the contexts the next two events need.
            var handle = drive.Open(path, MountedDrive.DeleteAccess, attributes);
            Assert.Equal(0, handle.ResultCode);
            // The drive's answer decides the rest, e.g. false for a folder that still holds files.
            var ask = drive.Cbfs.Raise(new CBFSCanFileBeDeletedEventArgs { FileName = path, FileContext = handle.FileContext, HandleContext = handle.HandleContext });
            if (ask.CanBeDeleted)
            {
                // DeleteFile is raised only once deletion is allowed, and must then succeed.
                Assert.Equal(0, drive.Cbfs.Raise(new CBFSDeleteFileEventArgs { FileName = path, FileContext = handle.FileContext }).ResultCode);
            }
            // Close is given the same answer, so the close matches whether the delete went ahead.
            handle.Close(ask.CanBeDeleted);
            return ask.CanBeDeleted;
        }

        [Fact]
        public void LocksAnOfficeFileOnTheServerWhileItIsOpenForWriting()
        {
            using (var drive = new MountedDrive())
            {
                File.WriteAllText(drive.OnServer(@"\report.docx"), "text");
                drive.List(@"\");
                // Asks the server afresh on each call, so each check sees the current lock state.
                Func<AlviZa.VirtualDriveBLL.Types.IsLocked2Info> lockState = () => drive.Service.Api.File.IsFileLocked("dav/Share/report.docx");

                var reader = drive.Open(@"\report.docx");
                // An open for reading alone must not lock the file for this session.
                Assert.False(lockState().LockedByMySessionId);
                reader.Close();

                var writer = drive.Open(@"\report.docx", MountedDrive.ReadWriteAccess);
                Assert.Equal(0, writer.ResultCode);
                Assert.True(lockState().LockedByMySessionId);
                writer.Close();
                // The unlock may finish after Close returns, so the lock count is polled until it
                // reaches 0.
                Eventually(() => lockState().LocksCount == 0);
            }
        }

        [Fact]
        public void RefusesToCreateFilesOfBlockedOrNotAllowedTypes()
        {
            // .bat is both blocked and allowed, so the create below shows that blocking wins.
            using (var drive = new MountedDrive(c =>
                   {
                       c.BlockedFileTypesList = new[] { ".bat" };
                       c.AllowedFileTypesList = new[] { ".txt", ".bat" };
                   }))
            {
                drive.List(@"\");
                var blocked = drive.Create(@"\run.bat");
                var notAllowed = drive.Create(@"\photo.png");
                var allowed = drive.Create(@"\note.txt");

                // 5 is the Windows ERROR_ACCESS_DENIED code, returned for both kinds of refusal.
                Assert.Equal(5, blocked.ResultCode);
                Assert.Equal(5, notAllowed.ResultCode);
                Assert.Equal(0, allowed.ResultCode);
                allowed.Close();
                Assert.Contains(drive.Messages, m => m.Contains("run.bat because file extension is blocked"));
                Assert.Contains(drive.Messages, m => m.Contains("photo.png because file extension is not in the allowed list"));
                // Only note.txt reaches the share folder; the refused creates leave nothing
                // behind.
                Assert.Equal(new[] { "note.txt" }, System.IO.Directory.GetFiles(drive.ShareFolder).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void RefusesToWriteAnOfficeFileThatAnotherSessionHoldsLocked()
        {
            using (var drive = new MountedDrive())
            {
                File.WriteAllText(drive.OnServer(@"\report.docx"), "text");
                drive.List(@"\");
                // The lock is taken by calling the server's LockFile4 request directly with
                // another session's id, so someone other than the drive's session holds it; the
                // path is URL-encoded, %2f being '/'.
                drive.Client.Get<object>(AlviZa.HttpClientBLL.RequestTypes.Request.CreateRequest("v1", "file", "LockFile4",
                    $"sessionId={drive.OtherSession()}&path=dav%2fShare%2freport.docx&owner=Other&coEdit=False"));

                var writer = drive.Open(@"\report.docx", MountedDrive.ReadWriteAccess);
                Assert.Equal(32, writer.ResultCode); // ERROR_SHARING_VIOLATION
                Assert.Contains(drive.Messages, m => m.Contains("report.docx is locked by another user"));
                // The refused open must not leave this drive believing it holds the lock.
                Assert.False(drive.Drive.Controller.VirtualDriveService.Services.FileLockService.IsFileLockedByMe(@"\report.docx"));

                // Reading stays allowed while another session holds the lock.
                var reader = drive.Open(@"\report.docx");
                Assert.Equal(0, reader.ResultCode);
                Assert.Equal("text", Encoding.UTF8.GetString(reader.Read(0, 100)));
                reader.Close();
            }
        }

        [Fact]
        public void AWriteTheServerRefusesFailsAndTheFileTakesNoMoreWrites()
        {
            using (var drive = new MountedDrive())
            {
                // The setting is in megabytes, hence the division by 1,048,576.
                drive.Server.Settings.MapDriveClientFileSizeLimit = 10.0 / (1024 * 1024); // 10 bytes
                drive.List(@"\");
                var handle = drive.Create(@"\big.txt");
                Assert.Equal(0, handle.Write(0, Encoding.UTF8.GetBytes("0123456789")));
                // 4 more bytes at offset 10 would make 14, over the limit, so this write fails.
                Assert.NotEqual(0, handle.Write(10, Encoding.UTF8.GetBytes("more")));
                Assert.Contains(drive.Messages, m => m.Contains(@"Can not upload file Share\big.txt"));
                // After the refused upload, even a write that stays within 10 bytes is refused on
                // this handle.
                Assert.NotEqual(0, handle.Write(0, Encoding.UTF8.GetBytes("abc")));
                handle.Close();
                // The server keeps the 10 bytes that were accepted before the refusal.
                Assert.Equal("0123456789", File.ReadAllText(drive.OnServer(@"\big.txt")));
            }
        }

        [Fact]
        public void AnExpiredSessionIsReported()
        {
            using (var drive = new MountedDrive())
            {
                bool expired = false;
                // The handler only records that the event fired; Eventually waits for it below,
                // since it may be raised after the failing call returns.
                drive.Events.SessionIsExpired += _ => expired = true;
                // Logging off through a separate service object ends the drive's session without
                // the drive taking part.
                new AlviZa.RaltezaServerBLL.RaltezaServerService(drive.Client, drive.SessionId).LogOff();

                // Any server call now fails; a file info query is used to make one.
                var info = drive.GetFileInfo(@"\gone.txt");
                Assert.False(info.FileExists);
                Assert.NotEqual(0, info.ResultCode);
                Assert.Contains("Session is expired!", drive.Messages);
                Eventually(() => expired);
            }
        }

        [Fact]
        public void AWriteIntoAFileNotReadBeforeKeepsTheRestOfIt()
        {
            using (var drive = new MountedDrive())
            {
                File.WriteAllText(drive.OnServer(@"\notes.txt"), "0123456789");
                drive.List(@"\");
                var handle = drive.Open(@"\notes.txt", MountedDrive.ReadWriteAccess);
                // The drive has not read notes.txt when this write comes, yet the 3 bytes at
                // offset 0 must replace only "012" and keep "3456789" from the server copy.
                Assert.Equal(0, handle.Write(0, Encoding.UTF8.GetBytes("abc")));
                handle.Close();
                Assert.Equal("abc3456789", File.ReadAllText(drive.OnServer(@"\notes.txt")));
            }
        }

        [Fact]
        public void ADriveOfStackedSharesListsThemAtItsRootAndTakesNoFilesThere()
        {
            // With stacked shares the drive's root lists shares instead of files; the namespace
            // extension flag is on for the desktop.ini check below.
            using (var drive = new MountedDrive(c =>
                   {
                       c.DlpNamespaceExtensionEnabled = true;
                       c.StackedShares = new[]
                       {
                           new AlviZa.SoldaToServerBLL.DTO.StackedShare { ShareName = TestServer.ShareName, DownloadEnabled = true, MapperClientEnabled = true }
                       };
                   }))
            {
                Assert.Equal(new[] { TestServer.ShareName }, drive.List(@"\").Select(e => e.FileName));
                // A file at the root is refused with 5, access denied.
                Assert.Equal(5, drive.Create(@"\root.txt").ResultCode);
                Assert.Contains(drive.Messages, m => m.Contains("root of a drive with stacked shares"));

                drive.List(@"\Share");
                var handle = drive.Create(@"\Share\inside.txt");
                Assert.Equal(0, handle.Write(0, Encoding.UTF8.GetBytes("in the share")));
                handle.Close();
                // \Share\inside.txt on the drive is \inside.txt in the share folder, since the
                // share name is not part of the server-side path.
                Assert.Equal("in the share", File.ReadAllText(drive.OnServer(@"\inside.txt")));

                // With the namespace extension on, Windows' own files, kept on this computer, are
                // still refused.
                drive.Create(@"\Share\desktop.ini").Close();
                // desktop.ini must not show on the drive after its create, while a normal file in
                // the same folder still does.
                Assert.False(drive.GetFileInfo(@"\Share\desktop.ini").FileExists);
                Assert.True(drive.GetFileInfo(@"\Share\inside.txt").FileExists);
            }
        }
    }
}
