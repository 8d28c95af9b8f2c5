/*
 * Runs the offline installer through InstallerRun, either by clicking its WinForms wizard or with
 * command-line switches, and checks run.Log, the registry and the files it leaves. The wizard
 * helpers find controls by name, and AnswerMessageBox returns the text of the message box it
 * answers. The tests write shared machine-wide keys and the logo folder, so parallel runs are
 * turned off.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings;
using Xunit;
using static SoldaTo.Tests.InstallerOffline.InstallerRun;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoldaTo.Tests.InstallerOffline
{
    public class InstallerTests
    {
        /// <summary>
        /// Machine-wide startup key. The install must remove the old client's MWD_RunWithWindows
        /// value from it.
        /// </summary>
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The product code that the install logs as uninstalled with msiexec /x before the new
        /// package is installed.
        /// </summary>
        private const string ProductCode = "{620FCF2A-3446-42BE-9DE6-DAAD56056289}";

        [Fact]
        public void InteractiveInstall_StopsTheClientAndRunsEveryStep()
        {
            using (var run = new InstallerRun())
            using (RegistryKey startup = Registry.LocalMachine.CreateSubKey(RunKey))
            {
                startup.SetValue("MWD_RunWithWindows", "old client");
                // A client process is started so the test can check that the installer asks to
                // stop it and then stops it.
                Process client = run.StartClient();
                List<string> progress = InstallThroughTheWizard(run, clientRunning: true);

                Assert.True(client.WaitForExit(5000), "the running client was not stopped");
                string log = run.Log;
                Assert.Contains($"taskkill /F /IM {ClientImage}", log);
                Assert.Contains($"msiexec [{run.FilesFolder}] /x {ProductCode}", log);
                Assert.Contains("/i SoldaTo.Installer.msi OPEN_OFFICE_FILES=False ENABLE_DLP=False SHORTCUT=True MENU=True", log);
                Assert.Contains("MicrosoftEdgeWebview2Setup.exe /silent /install", log);
                Assert.Contains("Installation is completed.", progress);
                Assert.Null(startup.GetValue("MWD_RunWithWindows"));
                // The install also saves the logo into the SoldaToLogo folder.
                Assert.True(File.Exists(Path.Combine(MWDGlobals.SoldaToLogo, "logoImage.png")));
            }
        }

        [Fact]
        public void InteractiveInstall_WhenThePackageFails_ReportsAnError()
        {
            using (var run = new InstallerRun())
            {
                // Without the package the /i step is still attempted, as the log shows, but it
                // fails.
                File.Delete(Path.Combine(run.FilesFolder, "SoldaTo.Installer.msi"));

                List<string> progress = InstallThroughTheWizard(run, clientRunning: false);

                Assert.Contains("/i SoldaTo.Installer.msi", run.Log);
                Assert.DoesNotContain("Installation is completed.", progress);
                // The error is the last text the progress label showed.
                Assert.StartsWith("Unexpected error!", progress[progress.Count - 1]);
            }
        }

        /// <summary>
        /// Starts the wizard, accepts the licence, presses Install (answering OK when asked to close
        /// the running client), waits for the end and leaves by Next and Exit. Returns the texts the
        /// progress label showed.
        /// </summary>
        private static List<string> InstallThroughTheWizard(InstallerRun run, bool clientRunning)
        {
            run.Start();
            Form wizard = WaitForForm(f => f.Name == "Main");
            var progress = new List<string>();
            // The licence checks and the progress handler all run inside OnForm. The handler
            // records every label text in order, from the Install click to the end.
            OnForm(wizard, () =>
            {
                Assert.Contains("SUBSCRIPTION AGREEMENT", Control<TextBox>(wizard, "LicenseAgreementTextBox").Text);
                // Install stays disabled until the licence box is checked.
                Assert.False(Control<Button>(wizard, "Install").Enabled);
                Control<CheckBox>(wizard, "LicenseAgreementCheckBox").Checked = true;
                Assert.True(Control<Button>(wizard, "Install").Enabled);
                Label label = Control<Label>(wizard, "progressLabel");
                label.TextChanged += (s, e) => progress.Add(label.Text);
            });
            Click(wizard, "Install");
            if (clientRunning)
            {
                // The question about the running client is only asked when a client is running.
                Assert.Contains("running in the background", AnswerMessageBox("OK"));
            }

            // The Install button hides at the end of the install, whether it succeeded or failed.
            WaitUntil(() => !Control<Button>(wizard, "Install").Visible, "the end of the install");
            List<string> shown = null;
            OnForm(wizard, () =>
            {
                // The texts are copied before Next is pressed, so later label changes are not
                // returned.
                shown = new List<string>(progress);
                Button next = Control<Button>(wizard, "btnReminder");
                if (next.Visible) next.PerformClick();
            });
            Click(wizard, "Exit");
            // Waits for the installer to exit before the caller reads the log.
            run.Wait();
            return shown;
        }

        [Fact]
        public void SilentInstall_GivesTheArgumentsToThePackageAndTheClientConfig()
        {
            using (var server = TestServer.Start())
            using (var run = new InstallerRun())
            {
                // The client as its package installs it, with its configuration file.
                Directory.CreateDirectory(run.ClientFolder);
                // The configuration file is named after the client's image with ".config", as .NET
                // finds it for that executable.
                string configPath = Path.Combine(run.ClientFolder, ClientImage + ".config");
                File.WriteAllText(configPath, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings /></configuration>");
                // The trailing "/" is trimmed, so the URL appears in the log and in the
                // configuration exactly as given.
                string url = server.BaseUrl.TrimEnd('/');

                // Traced: "K" is passed as DRIVE_LETTER=K but saved as "K:"; /m gives
                // MAP_AT_STARTUP=True; /f 30, /g 60 and /h 90 become the three cache and timeout
                // properties. /f and /h are also saved as CacheRefreshInterval and
                // OperationTimeout.
                run.Start("/q", "/s", url, "/u", server.UserName, "/d", "K", "/m", "/f", "30", "/g", "60", "/h", "90").Wait();

                Assert.Contains($"/i SoldaTo.Installer.msi SERVER_NAME={url} USERNAME={server.UserName} DRIVE_LETTER=K MAP_AT_STARTUP=True", run.Log);
                Assert.Contains("CACHE_EXPIRES_IN=30 CACHE_ITEMS_EXPIRE_IN=60 TIMEOUT_REQUESTS_IN=90 /qn", run.Log);
                KeyValueConfigurationCollection settings = ConfigurationManager.OpenMappedExeConfiguration(
                    new ExeConfigurationFileMap { ExeConfigFilename = configPath }, ConfigurationUserLevel.None).AppSettings.Settings;
                Assert.Equal(url, settings["ServerURL"].Value);
                Assert.Equal(server.UserName, settings["Username"].Value);
                Assert.Equal("K:", settings["DriveLetter"].Value);
                Assert.Equal("True", settings["MapOnStartUp"].Value);
                Assert.Equal("30", settings["CacheRefreshInterval"].Value);
                Assert.Equal("90", settings["OperationTimeout"].Value);
                // The saved logo must have the same pixel size as the one the server returns,
                // which shows it was fetched from the server given with /s.
                using (var logo = Image.FromFile(Path.Combine(MWDGlobals.SoldaToLogo, "logoImage.png")))
                using (var served = Image.FromStream(new MemoryStream(SoldaTo.Stubs.Server.ServerRoutes.Logo())))
                {
                    Assert.Equal(served.Size, logo.Size);
                }
            }
        }

        [Fact]
        public void UninstallPrompt_StopsTheClientThroughTheUninstallerAndRemovesTheClient()
        {
            using (var run = new InstallerRun())
            {
                // An install leaves the zip tool in its temp folder, and the client in its folder
                // with its entry in Add or Remove Programs.
                run.Start("/q").Wait();
                Directory.CreateDirectory(run.ClientFolder);
                // An Add or Remove Programs entry whose uninstall command is SoldaTo.Uninstall.exe
                // in the x86 program files folder.
                using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SoldaTo-Client-Windows"))
                {
                    entry.SetValue("UninstallString", Path.Combine(run.ProgramFilesX86, "SoldaTo.Uninstall.exe"));
                }
                Process client = run.StartClient();

                // Not waited on here, because the installer shows a message box that must be
                // answered first.
                run.Start("/uninstallprompt");
                Assert.Contains("running SoldaTo Mapper Client Processes", AnswerMessageBox("OK"));
                run.Wait();

                Assert.True(client.WaitForExit(5000), "the running client was not stopped");
                // The log shows that the uninstaller was run and answered Y.
                Assert.Contains("SoldaTo.Uninstall.exe answer: Y", run.Log);
                Assert.False(Directory.Exists(run.ClientFolder));
                using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    Assert.DoesNotContain("SoldaTo-Client-Windows", uninstall.GetSubKeyNames());
                }
            }
        }

        [Fact]
        public void CopySetupPackage_CopiesTheMsiToTheFolder()
        {
            using (var run = new InstallerRun())
            {
                string target = Repo.NewScratchFolder();

                // The package is copied under the name SoldaTo-Windows-Client-Setup.msi.
                run.Start("/e", target).Wait();

                Assert.Equal("client package", File.ReadAllText(Path.Combine(target, "SoldaTo-Windows-Client-Setup.msi")));
            }
        }

        [Fact]
        public void CopySetupPackage_ToAMissingFolder_ShowsWhyAndCopiesNothing()
        {
            using (var run = new InstallerRun())
            {
                string target = Path.Combine(Repo.NewScratchFolder(), "missing");

                run.Start("/e", target);
                // The message names the missing folder. The folder is not created, and the empty
                // log shows that nothing ran.
                Assert.Contains("missing", AnswerMessageBox("OK"));
                run.Wait();

                Assert.False(Directory.Exists(target));
                Assert.Equal("", run.Log);
            }
        }

        [Fact]
        public void Cancel_AnsweredNo_KeepsTheWizardOpenAndInstallsNothing()
        {
            using (var run = new InstallerRun())
            {
                run.Start();
                Form wizard = WaitForForm(f => f.Name == "Main");

                Click(wizard, "Cancel");
                Assert.Contains("Are you sure you want to cancel", AnswerMessageBox("No"));
                // The pause gives the wizard time to close if the No answer were wrongly taken as
                // a yes.
                System.Threading.Thread.Sleep(500);
                Assert.False(run.Ended);
                Assert.True(wizard.Visible);

                Click(wizard, "Cancel");
                AnswerMessageBox("Yes");
                run.Wait();
                // Cancelling before Install leaves the log empty, so no command ran.
                Assert.Equal("", run.Log);
            }
        }
    }
}
