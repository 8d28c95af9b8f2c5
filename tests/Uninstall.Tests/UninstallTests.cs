using System;
using System.Diagnostics;
using System.IO;
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationTasks.FileAssociation;
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationTasks.FileAssociation.Tasks;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS;
using SoldaTo.Uninstall.BLL;
using Xunit;

// The tests below change the console, the working directory and the environment of the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoldaTo.Tests
{
    /// <summary>
    /// The uninstaller's steps after App.Application_Startup (a WPF start that does not run here),
    /// through its BLL classes, in the order App runs them.
    /// </summary>
    public class UninstallTests : IDisposable
    {
        private readonly string _folder = Repo.NewScratchFolder();
        private readonly string _workingDirectory = Environment.CurrentDirectory;
        private readonly TextReader _in = Console.In;
        private readonly TextWriter _out = Console.Out;

        public void Dispose()
        {
            Console.SetIn(_in);
            Console.SetOut(_out);
            Environment.CurrentDirectory = _workingDirectory;
            Environment.SetEnvironmentVariable("CMD_ASSOCIATIONS", null);
            Environment.SetEnvironmentVariable("STUBS_LOG", null);
        }

        /// <summary>
        /// Stand-in for the running client: a copy of sleep under the client's process name.
        /// </summary>
        private Process StartClient()
        {
            string client = Path.Combine(_folder, "MappedDrive.Client.Windows.Desktop");
            File.Copy("/bin/sleep", client);
            return Process.Start(new ProcessStartInfo(client, "300") { UseShellExecute = false });
        }

        /// <summary>Answers the uninstaller's "kill" question as the installer (004) does.</summary>
        private StringWriter Answer(string answer)
        {
            var asked = new StringWriter();
            Console.SetIn(new StringReader(answer + Environment.NewLine));
            Console.SetOut(asked);
            return asked;
        }

        [Fact]
        public void RunningClient_IsEndedAfterY_LeftRunningAfterN()
        {
            using (Process client = StartClient())
            {
                try
                {
                    StringWriter asked = Answer("N");
                    // False: App ends with exit code -1, which the installer reads as "still running".
                    Assert.False(new ProcessManager().CloseSoldaToApplications());
                    Assert.Equal("kill", asked.ToString().Trim());
                    Assert.False(client.WaitForExit(500));

                    asked = Answer("Y");
                    Assert.True(new ProcessManager().CloseSoldaToApplications());
                    Assert.Equal("kill", asked.ToString().Trim());
                    Assert.True(client.WaitForExit(5000));
                }
                finally
                {
                    if (!client.HasExited)
                    {
                        client.Kill();
                    }
                }
            }
        }

        [Fact]
        public void StartMenuFolder_IsDeleted()
        {
            // Under Mono the common special folders are "", so the Start-menu folder is
            // "Programs/SoldaTo" in the working directory. The desktop shortcut becomes
            // "\SoldaTo Client Windows.lnk", which MONO_IOMAP=all looks for in the root folder, so
            // DeleteDesktopShortcut is left out here.
            Environment.CurrentDirectory = _folder;
            string startMenu = Path.Combine(_folder, "Programs", "SoldaTo");
            Directory.CreateDirectory(startMenu);
            File.WriteAllText(Path.Combine(startMenu, "SoldaTo Client Windows.lnk"), "");

            new Desktop().DeleteFromStartMenu();

            Assert.False(Directory.Exists(startMenu));
            Assert.True(Directory.Exists(Path.Combine(_folder, "Programs")));
        }

        [Fact]
        public void OfficeAssociationsRecordedAtInstall_AreRestored_AndTheRecordRemoved()
        {
            Environment.SetEnvironmentVariable("CMD_ASSOCIATIONS", Path.Combine(_folder, "associations"));
            Environment.SetEnvironmentVariable("STUBS_LOG", Path.Combine(_folder, "stubs.log"));
            // Unix paths: Mono drops the backslashes of Windows paths on the way to cmd.exe.
            const string word = "/opt/office/WINWORD.EXE /n %1";
            CMD.Run("assoc .docx=docxfile");
            CMD.Run("ftype docxfile=" + word);
            string clientExe = Path.Combine(_folder, "MappedDrive.Client.Windows.Desktop.exe");
            string settingsFile = Path.Combine(_folder, "office_settings.json");

            // What the installer (004 OpenOfficeFilesWithClient) records through 003.
            var install = new AssociateOfficeFilesWithApplication(clientExe, settingsFile);
            install.AddTask(new SetFileAssociationTask(".docx", "mwdclientWordDocX", clientExe, "", new[] { "docxfile" }));
            try
            {
                install.Run();
            }
            catch (DllNotFoundException)
            {
                // Its last step tells the Windows shell (shell32), which is not here.
            }
            Assert.Equal(".docx=mwdclientWordDocX", CMD.Run("assoc .docx"));

            new FileAssociations(_folder).RestoreFileAssociations();

            Assert.Equal(".docx=docxfile", CMD.Run("assoc .docx"));
            Assert.Equal("docxfile=" + word, CMD.Run("ftype docxfile"));
            Assert.False(File.Exists(settingsFile));
        }
    }
}
