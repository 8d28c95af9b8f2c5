/*
 * Entry point of the installer, choosing a mode from command-line switches. "/e" copies the
 * bundled MSI to a given folder and exits. Otherwise "/q" selects a silent install whose settings
 * come from switches, while an interactive run reads only whether the namespace extension is
 * already registered. It then creates the log directory, attaches a daily trace file, and either
 * uninstalls ("/uninstallprompt") or builds the Main form, which receives the settings through
 * SilentInstall or through setters before Application.Run. ArgsHaveParam and ArgsGetParamValue do
 * all argument lookup.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using SoldaTo.Installer.Offline.BLL;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace SoldaTo.Installer.Offline
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Defaults passed on when a switch is absent; "None" stays as the value of any setting
            // not given on the command line.
            string serverUrl = "None";
            string userMode = "None";
            string driveLetter = "None";
            string cacheExpiresIn = "None";
            string cacheItemsExpireIn = "None";
            string timeoutRequestIn = "None";
            string rememberMe = "False";
            string mapAtStartUp = "False";
            string showExplorer = "True";
            string openOfficeFilesWithRALTEZAClient = "None";
            string showRecentFilesAndFolders = "False";
            string namespaceExtension = "True";
            string createShortcut = "True";
            string addExplorerMenu = "True";

            // Handled before any logging is set up; a failure is reported in a message box and the
            // program returns either way.
            if (ArgsHaveParam(args, "/e")) //copy setup package
            {
                string pastePath = ArgsGetParamValue(args, "/e");
                try
                {
                    // The directory and file name are joined by plain string concatenation, and
                    // the copy overwrites an existing target.
                    var untouchedInstallerFile = $"{BLL.Installer.GetInstallationFilesDirectoryStatic()}SoldaTo.Installer.msi";
                    System.IO.File.Copy(untouchedInstallerFile, System.IO.Path.Combine(pastePath, "SoldaTo-Windows-Client-Setup.msi"), true);                    
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
                return;
            }


            // Every switch below is read only in silent mode; an interactive run ignores them.
            bool silentInstall = ArgsHaveParam(args, "/q");

            if (silentInstall)
            {
                // ArgsHaveParam is true inside this branch, so this and the similar "/m", "/p" and
                // "/r" lines always set "True".
                if (ArgsHaveParam(args, "/a"))  //openOfficeFilesWithRALTEZAClient
                    openOfficeFilesWithRALTEZAClient = (ArgsHaveParam(args, "/a")).ToString();

                if (ArgsHaveParam(args, "/d"))  //driveLetter
                    driveLetter = ArgsGetParamValue(args, "/d");

                if (ArgsHaveParam(args, "/f"))  //cacheExpiresIn
                    cacheExpiresIn = ArgsGetParamValue(args, "/f");

                if (ArgsHaveParam(args, "/g"))  //cacheItemsExpireIn
                    cacheItemsExpireIn = ArgsGetParamValue(args, "/g");

                if (ArgsHaveParam(args, "/h"))  //timeoutRequestIn
                    timeoutRequestIn = ArgsGetParamValue(args, "/h");

                // "/k", "/n" and "/o" switch off options that default to "True".
                if (ArgsHaveParam(args, "/k"))  //addExplorerMenu
                {
                    addExplorerMenu = "False";
                }

                if (ArgsHaveParam(args, "/m"))  //mapAtStartUp
                    mapAtStartUp = (ArgsHaveParam(args, "/m")).ToString();

                if (ArgsHaveParam(args, "/n"))  //namespaceExtension
                    namespaceExtension = "False";

                if (ArgsHaveParam(args, "/o"))  //createShortcut
                    createShortcut = "False";

                if (ArgsHaveParam(args, "/p"))  //showRecentFilesAndFolders
                    showRecentFilesAndFolders = (ArgsHaveParam(args, "/p")).ToString();

                if (ArgsHaveParam(args, "/r"))  //rememberMe
                    rememberMe = (ArgsHaveParam(args, "/r")).ToString();

                if (ArgsHaveParam(args, "/s"))  //serverUrl
                    serverUrl = ArgsGetParamValue(args, "/s");

                if (ArgsHaveParam(args, "/u"))  //userMode
                    userMode = ArgsGetParamValue(args, "/u");

                if (ArgsHaveParam(args, "/w"))  // showExplorer
                {
                    string val = ArgsGetParamValue(args, "/w");
                    // "/w" given as the last argument, or followed by a blank value, yields
                    // "False"; otherwise the next argument is used as given.
                    showExplorer = string.IsNullOrWhiteSpace(val) ? "False" : val;
                }
            }
            else
            {
                // Get current Namespace Extension (if it was already installed)
                using (RegistryKey classes = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\SoldaTo.NamespaceExtension.DlpEventsClient", RegistryRights.QueryValues))
                {                    
                    // An existing class key under HKLM counts as the extension being installed; a
                    // missing key yields "False".
                    namespaceExtension = (classes != null) ? "True" : "False";                    
                }
            }            

            // Exceptions here come from log setup; those from the install or uninstall are caught
            // by the inner handler.
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                OS os = new OS();
                // Each level is created in turn, ending in
                // ...\SoldaTo-Client-Windows\Installer\Logs under the 32-bit Program Files folder.
                string logDirectory = os.PathProgramFilesx86() + @"\Dalradex";                
                if (!System.IO.Directory.Exists(logDirectory)) System.IO.Directory.CreateDirectory(logDirectory);
                logDirectory += @"\SoldaTo-Client-Windows";
                if (!System.IO.Directory.Exists(logDirectory)) System.IO.Directory.CreateDirectory(logDirectory);
                logDirectory += @"\Installer";
                if (!System.IO.Directory.Exists(logDirectory)) System.IO.Directory.CreateDirectory(logDirectory);
                
                string logDir = logDirectory + @"\Logs";

                if (!System.IO.Directory.Exists(logDir))
                    System.IO.Directory.CreateDirectory(logDir);

                // The file name carries the current date, so runs on the same day use the same log
                // file, e.g. Log_20240131.txt.
                TextWriterTraceListener myListener = new TextWriterTraceListener($"{logDir}\\Log_{DateTime.Now.ToString("yyyyMMdd")}.txt", "myListener");
                myListener.TraceOutputOptions = TraceOptions.DateTime;
                Trace.Listeners.Add(myListener);

                var installerInfo = $"SoldaTo Installer {typeof(Program).Assembly.GetName().Version}";
                Trace.TraceInformation("{0}", installerInfo);                

                Trace.TraceInformation("Silent installation: {0}, Install namespace: {1}, Create shortcut: {2}, Add Explorer context menu {3}",
                    silentInstall, namespaceExtension, createShortcut, addExplorerMenu);
                Trace.Flush();

                try
                {                   
                    // Uninstall runs without the Main form and with ProgressBar disabled.
                    if (ArgsHaveParam(args, "/uninstallprompt"))
                    {
                        BLL.ProgressBar.Enabled = false;                        
                        Trace.TraceInformation("Uninstall");
                        var installer = new BLL.Installer(silentInstall);
                        installer.Uninstall(true);
                    }
                    else
                    {
                        BLL.ProgressBar.Enabled = true;
                        // Receives silentInstall in its constructor; the log path must be set
                        // before either SilentInstall or Application.Run.
                        Main f = new Main(silentInstall);
                        f.LogPath = logDir;

                        if (silentInstall)
                        {
                            f.SilentInstall(serverUrl, userMode, driveLetter, mapAtStartUp, rememberMe, openOfficeFilesWithRALTEZAClient, showRecentFilesAndFolders, showExplorer,
                                namespaceExtension, createShortcut, addExplorerMenu, cacheExpiresIn, cacheItemsExpireIn, timeoutRequestIn);
                        }
                        else
                        {
                            f.SetEnableDlp(namespaceExtension);
                            f.SetCreateShortcut(createShortcut);
                            f.SetAddExplorerMenu(addExplorerMenu);
                            f.SetCacheExpiresIn(cacheExpiresIn);
                            f.SetCacheItemsExpireIn(cacheItemsExpireIn);
                            f.SetTimeoutRequestIn(timeoutRequestIn);
                            Application.Run(f);
                        }
                    }
                }
                catch (Exception te)
                {
                    // Install and uninstall failures are only logged, with no message box even in
                    // interactive mode.
                    Log.LogException(te);                                       
                }
            }
            catch (Exception ex)
            {
                // Silent runs never show a dialog; failures go to the log instead.
                if (silentInstall)
                {                    
                    Log.LogException(ex);
                }
                else
                {
                    MessageBox.Show($"Exception message: {ex.Message}", "Unexpected error", MessageBoxButtons.OK);
                }                
            }
            finally
            {
                // Flushed on every exit path after setup so buffered trace lines reach the log
                // file.
                Trace.Flush();
            }
        }

        /// <summary>
        /// Lowercases each argument before comparing, so "/Q" matches "/q"; the param itself must
        /// be passed in lowercase.
        /// </summary>
        private static bool ArgsHaveParam(string[] args, string param) 
        {
            bool paramFound = false;

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].ToLower() == param)
                {
                    paramFound = true;
                    break;
                }
            }

            return paramFound;
        }

        /// <summary>
        /// Returns the argument after the first match, or "" when the switch is missing.
        /// </summary>
        private static string ArgsGetParamValue(string[] args, string param)
        {
            string val = "";

            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i].ToLower() == param)
                    {
                        // When the switch is the last argument this index is past the end; the
                        // exception is caught and "" is returned.
                        val = args[i + 1];
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            return val;
        }

        
    }
}
