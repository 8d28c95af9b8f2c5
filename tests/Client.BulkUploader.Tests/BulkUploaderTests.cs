/*
 * Runs the bulk uploader's non-window classes against a test server, wired together as the upload
 * controller wires them. Run lists the selected files into a list kept on disk, starts up to three
 * tasks, and hands each task's end to UploadFinishedController, which writes the CSV report and
 * decides whether the file is tried again or the next file starts. One lock guards the shared
 * counters, the finished list and the queueing of new tasks, and a countdown set to the file count
 * tells the test when every file is done. The tests check bytes and time stamps on the server,
 * conflict choices, refused files, cancelling, retries of a failing write and an ended session,
 * mostly through the report rows.
 */
using AlviZa.Ralteza.Collections;
using SoldaTo.Client.Windows.Desktop.BLL;
using SoldaTo.Client.Windows.Desktop.BulkUploader;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileConflictResolverBLL;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL.Enums;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL.EventArgs;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadServerApiBLL;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.UploadControllerBLL;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace SoldaTo.Tests
{
    /// <summary>
    /// The bulk uploader's jobs against the server replacement, through its classes that need no
    /// WPF: the files are listed by CreateFileUploadStructure into the disk list, run by
    /// FileUploadTasksController and FileUploadTask, and finished by UploadFinishedController,
    /// joined as UploadController joins them (its window is WPF, so it does not load here).
    /// </summary>
    public class BulkUploaderTests
    {
        /// <summary>The upload window's side: the message each failed file shows.</summary>
        private class FakeUploadWindow : IUploadWindow
        {
            /// <summary>
            /// Concurrent because failures are reported from task threads; keyed by file name, so a
            /// later failure of the same name replaces the earlier message.
            /// </summary>
            public readonly ConcurrentDictionary<string, string> Shown = new ConcurrentDictionary<string, string>();

            public void SetErrorFileUploadControl(FileUploadModel fileUploadModel, string errorMessage, string displayMessage)
            {
                // Only the display text is kept; the error message itself is checked through the
                // report instead.
                Shown[Path.GetFileName(fileUploadModel.LocalFilePath)] = displayMessage;
            }
        }

        private class Upload
        {
            public readonly FakeUploadWindow Window = new FakeUploadWindow();
            /// <summary>
            /// The finished controller writes the CSV report into this builder.
            /// </summary>
            public readonly StringBuilder Report = new StringBuilder();
            /// <summary>
            /// Gets one entry per file: only the end that moves on to the next file or cancels all
            /// uploads is added, never an end that is tried again.
            /// </summary>
            public readonly List<FileUploadTaskFinishedEventArgs> Finished = new List<FileUploadTaskFinishedEventArgs>();
            /// <summary>Every try's end, the ones tried again too.</summary>
            public int Tries;
            /// <summary>
            /// Assigned in Run before prepare is called, so a prepare callback can cancel through
            /// it.
            /// </summary>
            public FileUploadTasksController Tasks;
            /// <summary>Called with each task's progress, as the window's row would be.</summary>
            public Action<FileUploadModel, int> Progress = (model, percent) => { };

            /// <summary>
            /// Single throws unless exactly one finished file has this name, so names must be
            /// unique across the selected folders.
            /// </summary>
            public FileUploadTaskFinishedEventArgs Of(string name) => Finished.Single(e => Path.GetFileName(e.FileUploadModel.LocalFilePath) == name);

            /// <summary>The report's lines, each split into its quoted fields.</summary>
            public List<string[]> ReportRows()
            {
                // Each line is split on the quote-comma-quote between fields and the outer quotes
                // trimmed, so "a","b","Success","" gives a, b, Success and an empty message; the
                // unquoted header has no such separator and stays one field.
                return Report.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.Split(new[] { "\",\"" }, StringSplitOptions.None).Select(f => f.Trim('"')).ToArray()).ToList();
            }
        }

        private static MwdServer LoggedIn(TestServer server)
        {
            var mwd = new MwdServer(server.BaseUrl, false, null);
            // Fails the test at once when the login gives no session id.
            Assert.False(string.IsNullOrEmpty(mwd.Login(server.UserName, server.Password, "1.0.0.0", false).Result.SessionId));
            return mwd;
        }

        /// <summary>The rules of the server folder, as the upload dialog takes them (limits in MB there, bytes here).</summary>
        private static ServerConfigurationModel Configuration(IFileUploadApi api, MwdServer mwd, string serverPath)
        {
            // The server path must exist; the call also reports the provider type and whether the
            // folder takes direct uploads.
            Assert.True(api.DirectoryExists(serverPath, out string providerType, out bool canUploadDirectly));
            var config = mwd.GetServerConfig2(false);
            // The server gives the limit in MB and the model wants bytes: 1 becomes 1048576, while
            // -1 (no limit) is kept as -1.
            return new ServerConfigurationModel
            {
                ProviderType = providerType,
                CanUploadDirectly = canUploadDirectly,
                ApiWriteFile5Enabled = config.ApiWriteFile5Enabled,
                MaxFileSizeUpload = config.MapDriveClientFileSizeLimit == -1d ? -1 : Convert.ToInt64(config.MapDriveClientFileSizeLimit * 1048576),
                BlockedFileTypes = config.blockedFileTypes,
                AllowedFileTypes = config.allowedFileTypes,
            };
        }

        /// <summary>
        /// Uploads the local paths into the server folder as UploadController does (three files at
        /// a time, the next one started when one is done) and waits until every file is done.
        /// </summary>
        private static Upload Run(IFileUploadApi api, ServerConfigurationModel config, IFileConflictResolver resolver, string[] localPaths, string serverPath,
            int bufferSize = 64 * 1024, Action<Upload> prepare = null)
        {
            // At most three tasks upload at the same time.
            var upload = new Upload { Tasks = new FileUploadTasksController(3) };
            // Runs before any task exists, so prepare can only install callbacks.
            prepare?.Invoke(upload);
            var finishedController = new UploadFinishedController(upload.Window, api, upload.Report, 0);
            // Starts at one and is reset to the file count once it is known; a count of zero
            // leaves it set, so the wait returns at once.
            var done = new CountdownEvent(1);
            // Serialises the finish handlers with each other and with the first queueing, so the
            // disk list and the task controller are touched by one thread at a time.
            var gate = new object();
            using (var list = new DiskList<FileUploadModel>(Repo.NewScratchFolder()))
            {
                // Item1 is the number of files found; the list is written as it is built.
                int total = new CreateFileUploadStructure(bufferSize, 2).GetFileUploadStructure(localPaths, serverPath, list).Item1;
                finishedController.SetMode(total);
                // Rewinds the list after it was filled, so GetNext starts again at the first file.
                list.Reset();
                done.Reset(total);

                // Takes the next file and queues a task for it; once the list is exhausted it does
                // nothing.
                void createNext()
                {
                    if (list.GetNext(out var model))
                    {
                        var task = upload.Tasks.AddFileUploadTask(new FileUploadTaskModel(api, model, config, resolver));
                        task.ProgressChanged += percent => upload.Progress(model, percent);
                        task.UploadFinished += (sender, e) =>
                        {
                            lock (gate)
                            {
                                // Counts every end of a try, including the ones the finished
                                // controller sends round again.
                                upload.Tries++;
                                var result = finishedController.Execute(sender, e);
                                // A file is done when the controller moves on or the task asks to
                                // cancel everything; otherwise it will be tried again and must not
                                // count down yet.
                                if (result.StartNewUpload || e.CancelAllUploads)
                                {
                                    upload.Finished.Add(e);
                                    done.Signal();
                                }
                                // A replacement is queued only when the finished task was actually
                                // removed, which keeps at most the controller's limit of tasks
                                // running.
                                if (result.StartNewUpload && upload.Tasks.RemoveFileUploadTask(e.FileUploadModel))
                                {
                                    createNext();
                                    upload.Tasks.StartNextUpload();
                                }
                            }
                        };
                    }
                }

                lock (gate)
                {
                    // Queues up to six tasks ahead while only three run; extra calls with fewer
                    // files are harmless, because createNext stops at the end of the list.
                    for (int i = 0; i < 6; i++)
                    {
                        createNext();
                    }
                    // Starting happens under the lock, so no finish handler can run before all
                    // first tasks are queued.
                    upload.Tasks.StartNextUpload();
                }
                // Fails after 60 seconds if a file never reaches its final end.
                Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "the uploads did not end");
            }
            // Writes the finished controller's summary once the disk list has been disposed.
            finishedController.Log();
            return upload;
        }

        private static string LocalFile(string folder, string name, byte[] bytes)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// A fixed seed gives the same bytes every time, so expected content can be regenerated for
        /// comparison, as Bytes(5, 4) is below.
        /// </summary>
        private static byte[] Bytes(int count, int seed)
        {
            var bytes = new byte[count];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        [Theory]
        [InlineData(false, "")]
        [InlineData(true, "")]
        [InlineData(true, "SMB")]
        public void UploadFolder_FilesArriveWithTheirBytesAndTimeStamps(bool apiWriteFile5, string providerType)
        {
            using (var server = TestServer.Start())
            {
                server.Settings.ApiWriteFile5Enabled = apiWriteFile5;
                server.Settings.Shares[0].ProviderType = providerType;
                var mwd = LoggedIn(server);
                var api = new MwdServerFileUploadApi(mwd);
                string docs = Path.Combine(Repo.NewScratchFolder(), "docs");
                // Sizes straddle the 64 KB buffer: 200 KB + 7 needs four chunks with a short last
                // one, 10 bytes needs one, and exactly 64 KB fills one chunk exactly.
                var files = new Dictionary<string, byte[]> { ["a.txt"] = Bytes(200 * 1024 + 7, 1), ["sub/b.bin"] = Bytes(10, 2), ["c.txt"] = Bytes(64 * 1024, 3) };
                var written = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                foreach (var file in files)
                {
                    // The time stamp is set after the file is written, so it is the one the upload
                    // must carry to the server.
                    File.SetLastWriteTimeUtc(LocalFile(docs, file.Key, file.Value), written);
                }
                // A second folder selected with it, from another parent folder.
                string more = Path.Combine(Repo.NewScratchFolder(), "more");
                LocalFile(more, "d.txt", Bytes(5, 4));

                // Each selected folder arrives under its own name, so docs and more both land
                // directly under Share.
                var upload = Run(api, Configuration(api, mwd, "Share"), new OverwriteAndReplaceFileConflictResolver(api), new[] { docs, more }, "Share");

                Assert.All(upload.Finished, e => Assert.Equal(FileUploadTaskResult.Success, e.FileUploadTaskResult));
                Assert.Equal(4, upload.Finished.Count);
                Assert.Equal(Bytes(5, 4), File.ReadAllBytes(Path.Combine(server.RootFolder, "Share", "more", "d.txt")));
                foreach (var file in files)
                {
                    string onServer = Path.Combine(server.RootFolder, "Share", "docs", file.Key);
                    Assert.Equal(file.Value, File.ReadAllBytes(onServer));
                    Assert.Equal(written, File.GetLastWriteTimeUtc(onServer));
                }
                // Five rows: the header and one line per file, the file in the subfolder included.
                Assert.Equal(5, upload.ReportRows().Count);
            }
        }

        [Theory]
        [InlineData("overwrite", "new", null)]
        [InlineData("skip", "old", null)]
        [InlineData("keep both", "old", "new")]
        public void ExistingName_OverwriteSkipOrKeepBoth(string choice, string expected, string expectedCopy)
        {
            using (var server = TestServer.Start())
            {
                var mwd = LoggedIn(server);
                var api = new MwdServerFileUploadApi(mwd);
                string onServer = Path.Combine(server.RootFolder, "Share", "x.txt");
                File.WriteAllText(onServer, "old");
                string local = LocalFile(Repo.NewScratchFolder(), "x.txt", Encoding.UTF8.GetBytes("new"));
                IFileConflictResolver resolver = choice == "overwrite" ? new OverwriteAndReplaceFileConflictResolver(api)
                    : choice == "skip" ? (IFileConflictResolver)new SkipExistingFileConflictResolver(api) : new KeepBothFileConflictResolver(api);

                var upload = Run(api, Configuration(api, mwd, "Share"), resolver, new[] { local }, "Share");

                Assert.Equal(expected, File.ReadAllText(onServer));
                // Keep both stores the new file under the next free name, x (1).txt, and leaves
                // the old one untouched.
                string copy = Path.Combine(server.RootFolder, "Share", "x (1).txt");
                Assert.Equal(expectedCopy, File.Exists(copy) ? File.ReadAllText(copy) : null);
                var result = upload.Of("x.txt");
                Assert.Equal(choice == "skip" ? FileUploadTaskResult.Skipped : FileUploadTaskResult.Success, result.FileUploadTaskResult);
                // Leading separators are trimmed before comparing, since the relative path may
                // start with either slash.
                Assert.Equal(choice == "keep both" ? "x (1).txt" : "x.txt", result.FileUploadModel.RelativeFilePath.TrimStart('\\', '/'));
                // Row 1 is the only file's line, and column 2 holds the result's enum name.
                Assert.Equal(result.FileUploadTaskResult.ToString(), upload.ReportRows()[1][2]);
            }
        }

        [Fact]
        public void BlockedTypeAndOversizedFile_RefusedWithTheirReasonInTheReport()
        {
            using (var server = TestServer.Start())
            {
                server.Settings.BlockedFileTypes = new[] { "exe" };
                // A limit of 1 MB becomes 1048576 bytes, so big.bin at 1048577 bytes is one byte
                // over.
                server.Settings.MapDriveClientFileSizeLimit = 1;
                var mwd = LoggedIn(server);
                var api = new MwdServerFileUploadApi(mwd);
                string folder = Repo.NewScratchFolder();
                var locals = new[]
                {
                    LocalFile(folder, "ok.txt", Bytes(100, 1)),
                    LocalFile(folder, "tool.exe", Bytes(100, 2)),
                    LocalFile(folder, "big.bin", Bytes(1024 * 1024 + 1, 3)),
                };

                var upload = Run(api, Configuration(api, mwd, "Share"), new OverwriteAndReplaceFileConflictResolver(api), locals, "Share");

                // Only the accepted file reaches the server; both refused files are stopped before
                // anything is written.
                Assert.Equal(new[] { "ok.txt" }, Directory.GetFiles(Path.Combine(server.RootFolder, "Share")).Select(Path.GetFileName));
                Assert.Equal(FileUploadTaskResult.Error, upload.Of("tool.exe").FileUploadTaskResult);
                Assert.Equal(FileUploadTaskResult.Error, upload.Of("big.bin").FileUploadTaskResult);
                Assert.Equal("Upload failed", upload.Window.Shown["tool.exe"]);
                Assert.Equal("Upload failed", upload.Window.Shown["big.bin"]);

                // The report is the CSV the report window shows and exports: a header, then a line per file.
                var rows = upload.ReportRows();
                // The header carries no quoted separators, so it stays a single field.
                Assert.Equal(new[] { "Local file,Server file,Result,Message" }, rows[0]);
                Assert.All(rows.Skip(1), row => Assert.Equal(4, row.Length));
                var byFile = rows.Skip(1).ToDictionary(row => Path.GetFileName(row[0]));
                Assert.Equal("Success", byFile["ok.txt"][2]);
                Assert.Equal("Error", byFile["tool.exe"][2]);
                Assert.Contains(".exe is blocked", byFile["tool.exe"][3]);
                Assert.Equal("Error", byFile["big.bin"][2]);
                Assert.Contains("larger than the server's limit of 1", byFile["big.bin"][3]);
            }
        }

        [Fact]
        public void Cancel_StopsTheUploadInFlight()
        {
            using (var server = TestServer.Start())
            {
                // The test uses the other write path, and 4 MB in 16 KB buffers is 256 chunks, so
                // the cancel lands while the upload is in flight.
                server.Settings.ApiWriteFile5Enabled = false;
                var mwd = LoggedIn(server);
                var api = new MwdServerFileUploadApi(mwd);
                string local = LocalFile(Repo.NewScratchFolder(), "large.bin", Bytes(4 * 1024 * 1024, 1));
                var progress = new List<int>();

                // The row's Cancel button goes to FileUploadTasksController.CancelUploadTask.
                var upload = Run(api, Configuration(api, mwd, "Share"), new OverwriteAndReplaceFileConflictResolver(api), new[] { local }, "Share",
                    bufferSize: 16 * 1024, prepare: u => u.Progress = (model, percent) =>
                    {
                        lock (progress)
                        {
                            progress.Add(percent);
                        }
                        // Cancels from the first progress report; only one percentage is ever
                        // recorded, so no progress is reported after the cancel.
                        u.Tasks.CancelUploadTask(model);
                    });

                Assert.Equal(FileUploadTaskResult.Canceled, upload.Of("large.bin").FileUploadTaskResult);
                Assert.Single(progress);
                // A cancelled upload leaves no file on the server.
                Assert.False(File.Exists(Path.Combine(server.RootFolder, "Share", "large.bin")));
                Assert.Equal("Canceled", upload.ReportRows()[1][2]);
            }
        }

        [Fact]
        public void FailingWrite_IsTriedAgainThenShownAsFailed()
        {
            using (var server = TestServer.Start())
            {
                var mwd = LoggedIn(server);
                var api = new MwdServerFileUploadApi(mwd);
                string onServer = Path.Combine(server.RootFolder, "Share", "x.txt");
                File.WriteAllText(onServer, "old");
                // Another session holds the server's file, so every write is refused.
                var other = LoggedIn(server);
                // The second session's lock makes every write from the first session fail.
                Assert.True(other.FileLockFile("Share/x.txt"));
                string local = LocalFile(Repo.NewScratchFolder(), "x.txt", Encoding.UTF8.GetBytes("new"));

                var upload = Run(api, Configuration(api, mwd, "Share"), new OverwriteAndReplaceFileConflictResolver(api), new[] { local }, "Share");

                var result = upload.Of("x.txt");
                Assert.Equal(FileUploadTaskResult.Error, result.FileUploadTaskResult);
                Assert.Contains("locked", result.ErrorMessage);
                Assert.Equal("Upload failed", upload.Window.Shown["x.txt"]);
                // Each try is counted in Tries, so the file was sent round until the finished
                // controller's try limit was reached, while Finished holds only its last end.
                Assert.Equal(UploadFinishedController.MaxUploadTries, upload.Tries);
                Assert.Equal("old", File.ReadAllText(onServer));
            }
        }
        [Fact]
        public void EndedSession_StopsEveryUpload()
        {
            using (var server = TestServer.Start())
            {
                var mwd = LoggedIn(server);
                var api = new MwdServerFileUploadApi(mwd);
                var config = Configuration(api, mwd, "Share");
                string folder = Repo.NewScratchFolder();
                var locals = new[] { LocalFile(folder, "a.txt", Bytes(10, 1)), LocalFile(folder, "b.txt", Bytes(10, 2)) };
                // The session is ended before the upload starts, so every server call of the run
                // meets an expired session.
                Assert.True(mwd.LogOff());

                var upload = Run(api, config, new OverwriteAndReplaceFileConflictResolver(api), locals, "Share");

                // No file is tried again: UploadController cancels them all.
                Assert.Equal(2, upload.Tries);
                // Each file ends on its first try with CancelAllUploads set and Error, and is
                // counted as finished through the cancel-all branch.
                Assert.All(upload.Finished, e => Assert.True(e.CancelAllUploads && e.FileUploadTaskResult == FileUploadTaskResult.Error));
                Assert.All(upload.ReportRows().Skip(1), row => Assert.Contains("Session is expired", row[3]));
                // An ended session shows no per-file failure message; the reason appears only in
                // the report rows.
                Assert.Empty(upload.Window.Shown);
            }
        }
    }
}
