/*
 * Console entry point. Given the single argument install, it clears the subkeys of a COM class's
 * InprocServer32 registry key, then unregisters the shell extension, refills the client folder
 * from its archive, and registers the extension again. Those three steps run in a callback handed
 * to a restart manager along with the folder's files, and run directly afterwards if no error came
 * back but registration is still undone. Then it waits five seconds and starts Explorer if none is
 * running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace NamespaceExtensionInstaller
{
    class Program
    {
        private const string ExtensionComLibraryId = "{9EEABDA1-F165-4097-AD59-70D7060D2581}";

        static void Main(string[] args)
        {
            TextWriterTraceListener listener = null;
            var programDataEnv = Environment.GetEnvironmentVariable("ProgramData");
            // Without a ProgramData variable, no log listener is added.
            if (!string.IsNullOrEmpty(programDataEnv))
            {
                var userLogsPath = programDataEnv + @"\WanPath\Client\Install Logs";
                if (!Directory.Exists(userLogsPath))
                {
                    Directory.CreateDirectory(userLogsPath);
                }

                // The file name carries the UTC date as yyyyMMdd, and the writer appends, so runs
                // on the same UTC day share one log.
                listener = new TextWriterTraceListener(
                        new StreamWriter(string.Format("{0}\\Dlp_{1:yyyyMMdd}.log", userLogsPath, DateTime.UtcNow), true),
                        "myListener");

                listener.TraceOutputOptions = TraceOptions.None;
                listener.Filter = new EventTypeFilter(SourceLevels.Information);
                Trace.AutoFlush = true;
                Trace.Listeners.Add(listener);
            }

            // Arguments are joined with commas, so only a lone argument equal to install (in any
            // case) matches. "install extra" becomes install,extra and skips installation.
            var arg = string.Join(",", args);

            var restartManager = new RestartManager();

            if (arg.ToLower().Equals("install"))
            {
                try
                {

                    // Deletes the subkeys under the class's InprocServer32 key, while the key and
                    // its own values stay. Any failure, such as missing write access, is
                    // swallowed.
                    var temp = @"Software\Classes\CLSID\{9EEABDA1-F165-4097-AD59-70D7060D2581}\InprocServer32";
                    using (var subKey = Registry.LocalMachine.OpenSubKey(temp, true))
                    {
                        if (subKey != null)
                        {
                            foreach (string subKeyName in subKey.GetSubKeyNames())
                            {
                                subKey.DeleteSubKeyTree(subKeyName, throwOnMissingSubKey: false);
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }

                // These flags keep the callback from repeating a step that already finished if it
                // runs more than once. They also tell the fallback below which steps remain.
                bool unzipped = false;
                bool registered = false;
                bool unregistered = false;
                var namespaceExtensionInstaller = EZNamespaceExtensionInstaller.Create(AppGlobals.DlpNamespaceExtensionRegisterApplication, AppGlobals.DlpNamespaceExtensionLibrary);
                restartManager.RetryCount = 2;
                var files = Directory.GetFiles(AppGlobals.DlpClientFolderPath).ToList();
                // Leaves the installer executable and the archive out of the file list handed to
                // the restart manager. Remove needs an exact, case-sensitive string match to take
                // them out.
                _ = files.Remove(Path.Combine(AppGlobals.DlpClientFolderPath, "SoldaTo.NamespaceExtension.Installer.exe"));
                _ = files.Remove(AppGlobals.DlpClientZipFile);
                restartManager.RestartProcessesLockingFiles(files, (state) =>
                {
                    if (!unregistered)
                    {
                        namespaceExtensionInstaller.Unregister();
                        unregistered = true;
                    }
                    if (!unzipped)
                    {
                        // ExtractTo either returns true or throws, so unzipped becomes true only
                        // after a complete extraction.
                        unzipped = ZipFile.Create(AppGlobals.DlpClientZipFile).ExtractTo(AppGlobals.DlpClientFolderPath);
                    }
                    if (!registered)
                    {
                        namespaceExtensionInstaller.Register();
                        registered = true;
                    }
                }, false, out var ex1);

                // If no error came back yet registration never happened, the remaining steps run
                // here. Registration is attempted only after a successful extraction, and any
                // exception is ignored.
                if (ex1 == null && !registered)
                {
                    try
                    {
                        if (!unregistered)
                        {
                            namespaceExtensionInstaller.Unregister();
                        }
                        if (!unzipped)
                        {
                            unzipped = ZipFile.Create(AppGlobals.DlpClientZipFile).ExtractTo(AppGlobals.DlpClientFolderPath);
                        }
                        if (unzipped)
                        {
                            namespaceExtensionInstaller.Register();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // After the pause, Explorer is launched only if no process named explorer exists.
            Thread.Sleep(5000);
            if (Process.GetProcesses().FirstOrDefault(pp => pp.ProcessName == "explorer") == null)
            {
                _ = StartExplorer();
            }
        }

        /// <summary>
        /// Launches explorer.exe from the Windows folder through the shell. Main discards the
        /// result of Process.Start.
        /// </summary>
        private static bool StartExplorer()
        {
            using (Process p = new Process())
            {
                p.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                p.StartInfo.UseShellExecute = true;
                return p.Start();
            }
        }
    }
}
