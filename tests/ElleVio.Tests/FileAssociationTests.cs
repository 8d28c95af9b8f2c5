using System;
using System.IO;
using System.Threading;
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationTasks.FileAssociation;
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationTasks.FileAssociation.Tasks;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS;
using SoldaTo.Tests;
using Xunit;

// Mono now and then crashes (SIGSEGV in mono_metadata_decode_row) when it compiles test methods
// that start at the same time; the tests here run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElleVio.Tests
{
    /// <summary>
    /// Job 1: the installer hands the Office extensions to the client and records the associations
    /// found; the uninstaller puts them back from office_settings.json. assoc and ftype go through
    /// the cmd.exe stand-in, which keeps them in files under CMD_ASSOCIATIONS.
    /// </summary>
    [Collection("cmd.exe")]
    public class FileAssociationTests : IDisposable
    {
        private readonly string _folder = Repo.NewScratchFolder();

        public FileAssociationTests()
        {
            Environment.SetEnvironmentVariable("CMD_ASSOCIATIONS", Path.Combine(_folder, "associations"));
            Environment.SetEnvironmentVariable("STUBS_LOG", Path.Combine(_folder, "stubs.log"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("CMD_ASSOCIATIONS", null);
            Environment.SetEnvironmentVariable("STUBS_LOG", null);
        }

        [Fact]
        public void ClientTakesOverOfficeFilesAndUninstallRestoresThem()
        {
            // Unix paths: Mono splits a started program's argument line like a POSIX shell, which
            // drops the backslashes of Windows paths on the way to cmd.exe.
            const string word = "/opt/office/WINWORD.EXE /n %1";
            CMD.Run("assoc .docx=docxfile");
            CMD.Run("ftype docxfile=" + word);
            string clientExe = Path.Combine(_folder, "MappedDrive.Client.Windows.Desktop.exe");
            string settingsFile = Path.Combine(_folder, "office_settings.json");

            // As the installer (OpenOfficeFilesWithClient) does it.
            var install = new AssociateOfficeFilesWithApplication(clientExe, settingsFile);
            install.AddTask(new SetFileAssociationTask(".docx", "mwdclientWordDocX", clientExe, "", new[] { "docxfile" }));
            install.AddTask(new SetFileAssociationTask(".vsdx", "mwdclientVisioVsdX", clientExe));
            RunWithoutShell(() => install.Run());

            Assert.Equal(".docx=mwdclientWordDocX", CMD.Run("assoc .docx"));
            Assert.Equal("mwdclientWordDocX=" + clientExe + " %1", CMD.Run("ftype mwdclientWordDocX"));
            Assert.Equal(".vsdx=mwdclientVisioVsdX", CMD.Run("assoc .vsdx"));
            Assert.True(File.Exists(settingsFile));

            // A reinstall finds the client's own associations; the recorded originals stay.
            var reinstall = new AssociateOfficeFilesWithApplication(clientExe, settingsFile);
            reinstall.AddTask(new SetFileAssociationTask(".docx", "mwdclientWordDocX", clientExe, "", new[] { "docxfile" }));
            RunWithoutShell(() => reinstall.Run());

            // As the uninstaller does it: clear the client's open commands, then restore.
            CMD.Run("ftype mwdclientWordDocX=");
            Assert.True(new AssociateOfficeFilesFromSettingsFile(settingsFile).Run());

            Assert.Equal(".docx=docxfile", CMD.Run("assoc .docx"));
            Assert.Equal("docxfile=" + word, CMD.Run("ftype docxfile"));
            // Explorer is started, not waited for.
            string log = Path.Combine(_folder, "stubs.log");
            for (int i = 0; i < 200 && !(File.Exists(log) && File.ReadAllText(log).Contains("explorer.exe")); i++) Thread.Sleep(100);
            Assert.Contains("explorer.exe", File.ReadAllText(log));
        }

        [Fact]
        public void AnExtensionWithoutAssociationReadsAsAnEmptyRecordAndTheTaskCompletes()
        {
            var task = new GetFileAssociationTask(".abc");
            var association = task.Run();

            Assert.Null(association.AssociationName);
            Assert.Null(association.Extension);
            Assert.Equal(SoldaTo.Client.Windows.Desktop.ElleVio.Task.TaskStatus.Completed, task.Status);
        }

        /// <summary>
        /// The job ends by telling the Windows shell (shell32) that associations changed; there is
        /// no shell32 here.
        /// </summary>
        private static void RunWithoutShell(Action run)
        {
            try
            {
                run();
            }
            catch (DllNotFoundException)
            {
            }
        }
    }
}
