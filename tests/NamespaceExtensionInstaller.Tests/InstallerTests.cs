using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using NamespaceExtensionInstaller;
using Xunit;

namespace SoldaTo.Tests
{
    /// <summary>
    /// Runs SoldaTo.NamespaceExtension.Installer.exe under Mono (MONO_IOMAP=all) in a scratch working
    /// directory. There its fixed folder C:\Program Files (x86)\...\DLP Client is reached under two
    /// names: folder calls (GetFiles, File.Exists, File.Delete) take it as one folder of that name,
    /// backslashes included, under the working directory, while FileStream and Process.Start turn the
    /// backslashes into slashes (nested folders C:/Program Files (x86)/.../DLP Client). The nested
    /// name is made a link to the first, so both reach the same folder.
    /// </summary>
    public class InstallerTests
    {
        private readonly string _scratch = Repo.NewScratchFolder();
        private readonly string _dlp;
        private readonly string _log;
        /// <summary>The stand-in of the register tool, with its execute bit.</summary>
        private static readonly string RegisterTool = typeof(SoldaTo.Stubs.RegisterExtension.Program).Assembly.Location;

        public InstallerTests()
        {
            _dlp = Path.Combine(_scratch, AppGlobals.DlpClientFolderPath);
            _log = Path.Combine(_scratch, "stubs.log");
            var nested = Path.Combine(_scratch, AppGlobals.DlpClientFolderPath.Replace('\\', '/'));
            // Made by the shell: Mono's own folder calls would map the backslashes here too.
            var layout = new ProcessStartInfo("bash", "-c 'mkdir -p \"$0\" \"$(dirname \"$1\")\" && ln -s \"$0\" \"$1\"' \"" + _dlp + "\" \"" + nested + "\"")
            {
                UseShellExecute = false,
            };
            using (var shell = Process.Start(layout))
            {
                shell.WaitForExit();
            }

            // The installed extension, and the zip of the new one beside it.
            File.WriteAllText(Path.Combine(_dlp, "SoldaTo.NamespaceExtension.dll"), "old");
            File.WriteAllText(Path.Combine(_dlp, "Old.dll"), "old");
            File.Copy(RegisterTool, Path.Combine(_dlp, "RegisterExtensionDotNet40.exe"));
            var payload = Path.Combine(_scratch, "payload");
            Directory.CreateDirectory(payload);
            File.WriteAllText(Path.Combine(payload, "SoldaTo.NamespaceExtension.dll"), "new");
            File.WriteAllText(Path.Combine(payload, "New.dll"), "new");
            File.Copy(RegisterTool, Path.Combine(payload, "RegisterExtensionDotNet40.exe"));
            System.IO.Compression.ZipFile.CreateFromDirectory(payload, Path.Combine(_dlp, "DLP Client.zip"));
        }

        private void RunInstaller(string arguments)
        {
            var exe = typeof(AppGlobals).Assembly.Location;
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                WorkingDirectory = _scratch,
            };
            start.EnvironmentVariables["STUBS_LOG"] = _log;
            using (var process = Process.Start(start))
            {
                var errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, errors);
            }
            // The installer starts Explorer and ends without waiting for it.
            for (int i = 0; i < 200 && !Calls().Contains("explorer.exe "); i++) Thread.Sleep(100);
        }

        private string[] Calls() => File.Exists(_log) ? File.ReadAllLines(_log) : new string[0];

        [Fact]
        public void Install_UnregistersOldExtension_ReplacesItsFilesByTheZips_StartsExplorer()
        {
            RunInstaller("install");

            // Under Mono the register tool unpacked from the zip has no executable bit, so its "-i"
            // call does not start (the installer swallows that); the old tool's "-u" runs first.
            var calls = Calls();
            Assert.Equal("RegisterExtensionDotNet40.exe -u " + AppGlobals.DlpNamespaceExtensionLibrary, calls.First());
            Assert.Equal("explorer.exe ", calls.Last());
            Assert.Equal("new", File.ReadAllText(Path.Combine(_dlp, "SoldaTo.NamespaceExtension.dll")));
            Assert.True(File.Exists(Path.Combine(_dlp, "New.dll")));
            Assert.False(File.Exists(Path.Combine(_dlp, "Old.dll")));
            Assert.True(File.Exists(Path.Combine(_dlp, "DLP Client.zip")));
        }

        [Fact]
        public void NoArgument_InstallsNothing_StartsExplorer()
        {
            RunInstaller("");

            Assert.Equal(new[] { "explorer.exe " }, Calls());
            Assert.Equal("old", File.ReadAllText(Path.Combine(_dlp, "SoldaTo.NamespaceExtension.dll")));
            Assert.True(File.Exists(Path.Combine(_dlp, "Old.dll")));
            Assert.False(File.Exists(Path.Combine(_dlp, "New.dll")));
        }
    }
}
