/*
 * Installs, upgrades and removes a Windows mapped-drive desktop client by running external
 * processes and then writing the client's settings. Those processes are the .NET 4.5 setup, a
 * bundled uninstall tool, msiexec and the WebView2 bootstrapper. The constructor derives every
 * path from the 32-bit Program Files folder and the assembly version, so all later steps share the
 * same temp, client and program-data folders. InstallStep1 must run first: it creates the
 * versioned temp folder and copies the compression tool there, and the unzip helpers,
 * CopyUninstall and Uninstall all need that tool. InstallStep2 removes the previous product and
 * installs the bundled MSI using the settings gathered by the setters. The configuration,
 * file-association, startup and logo methods then act on the installed client folder.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Windows.Forms;
using Microsoft.Win32;
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings;
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings.Settings;
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationTasks.FileAssociation;
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationTasks.FileAssociation.Tasks;
using SoldaTo.Client.Windows.Desktop.ElleVio.Web;
using WebClient = System.Net.WebClient;

namespace SoldaTo.Installer.Offline.BLL
{
    public class Installer
    {
        /// <summary>
        /// Versioned scratch folder under program data. For version 2.5.1 it ends in
        /// "...\Temp\SoldaTo-Client-Windows-2-5-1", so installers of different builds do not share
        /// unpacked files.
        /// </summary>
        string tempFolder;
        string pathProgramFilesx86;
        /// <summary>
        /// Resolves to exactly the same path as programDataFolder. Both are built from the same
        /// format, so the permission grant in the constructor also covers the installed client
        /// files.
        /// </summary>
        string mwdClientFolder;
        bool is64Bit;
        string pathSoldaToZipExe;
        private string pathLocalDataInstaller;
        private string programDataFolder;
        private string installationFilesDirectory;
        /// <summary>
        /// Chooses between answering the uninstall tool's prompt automatically or through a dialog.
        /// It also selects which msiexec property set InstallStep2 passes.
        /// </summary>
        private bool isSilent;
        /// <summary>
        /// Shared between SoldaToUninstall, which assigns and finally closes it, and
        /// P_OutputDataReceived, which writes the answer from the output-reading thread.
        /// </summary>
        StreamWriter processStreamWriter;
        /// <summary>
        /// These defaults are passed verbatim as MSI property strings. A silent install overrides
        /// all of them through SetMwdCommandLineArgumentsForSilentInstall, while an interactive
        /// install uses only the ones with individual setters.
        /// </summary>
        private string _serverUrl = "None";
        private string _username = "None";
        private string _driveLetter = "None";
        private string _mapAtStartup = "False";
        private string _rememberMe = "False";
        private string _openOfficeFiles = "None";
        private string _showExplorer = "True";
        private string _showRecentFilesAndFolders = "False";
        private string _enableDlp = "False";
        private string _createShortcut = "True";
        private string _addExplorerMenu = "True";
        private string _cacheExpiresIn = "None";
        private string _cacheItemsExpireIn = "None";
        private string _timeoutRequestIn = "None";

        /// <summary>
        /// Order matters here: pathProgramFilesx86 must be set before GetTempFolder,
        /// GetMwdClientFolder and GetInstallationFilesDirectory run, because all three read it.
        /// </summary>
        public Installer(bool IsSilent)
        {
            OS os = new OS();
            pathProgramFilesx86 = os.PathProgramFilesx86();
            is64Bit = os.Is64Bit;
            tempFolder = GetTempFolder();
            pathSoldaToZipExe = string.Format(@"{0}\SoldaTo.Compress.exe", tempFolder);
            mwdClientFolder = GetMwdClientFolder();
            programDataFolder = string.Format(@"{0}\{1}\SoldaTo-Client-Windows", pathProgramFilesx86, "Dalradex");
            // Grants the local Users group full control of the program-data folder. Any failure is
            // swallowed, such as the folder not existing yet on a first install, so constructing
            // the installer never fails on this step.
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(programDataFolder);
                DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();
                // ContainerInherit plus ObjectInherit makes the rule apply to every subfolder and
                // file created beneath the folder, not only to the folder itself.
                FileSystemAccessRule fileSystemAccessRule = new FileSystemAccessRule("Users", FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,PropagationFlags.None, AccessControlType.Allow);
                directorySecurity.AddAccessRule(fileSystemAccessRule);
                directoryInfo.SetAccessControl(directorySecurity);
            }
            catch { }
            installationFilesDirectory = GetInstallationFilesDirectory();
            isSilent = IsSilent;
        }

        /// <summary>
        /// Static twin of GetInstallationFilesDirectory for callers without an instance, so it asks
        /// OS for Program Files itself. When started from C:\Setup it returns "C:\Setup\Files\".
        /// When the current directory is inside Windows\System32 it falls back to the
        /// Installer\Files folder under program data. The trailing backslash lets callers append
        /// file names with "{0}{1}".
        /// </summary>
        public static string GetInstallationFilesDirectoryStatic()
        {
            OS os = new OS();
            string res = string.Format(@"{0}\Files\", Directory.GetCurrentDirectory());
            if (res.ToLowerInvariant().Contains(@"\windows\system32"))
            {
                res = string.Format(@"{0}\{1}\SoldaTo-Client-Windows\Installer\Files\", os.PathProgramFilesx86(), "Dalradex");
            }
            return res;
        }

        /// <summary>
        /// Same rule as the static version but reuses the Program Files path computed in the
        /// constructor; the two must stay in step.
        /// </summary>
        private string GetInstallationFilesDirectory()
        {
            string res = string.Format(@"{0}\Files\", Directory.GetCurrentDirectory());
            if (res.ToLowerInvariant().Contains(@"\windows\system32"))
            {
                res = string.Format(@"{0}\{1}\SoldaTo-Client-Windows\Installer\Files\", pathProgramFilesx86, "Dalradex");
            }
            return res;
        }

        public string GetVersion()
        {
            // ToString(3) yields Major.Minor.Build, for example "2.5.1". GetTempFolder turns this
            // into the folder suffix "2-5-1".
            return GetType().Assembly.GetName().Version.ToString(3);
        }
        public string GetVersionDetails()
        {
            return GetType().Assembly.GetName().Version.ToString(4);
        }
        string GetDownloadRootUrl()
        {
            Version v = GetType().Assembly.GetName().Version;
            // Each version part is zero-padded to three digits, so 2.5.1 becomes "002-005-001" at
            // the end of the URL.
            return string.Format("http://licensing.vendor.example/soldato/installer-online/mwd-client-windows/DOWNLOAD_KEY_PLACEHOLDER/{0}-{1}-{2}", v.Major.ToString("000"), v.Minor.ToString("000"), v.Build.ToString("000"));
        }
        

        /// <summary>
        /// With uninstall true, every subfolder of p is deleted, each in its own try so one locked
        /// folder does not stop the rest; files lying directly in p are kept. With uninstall false,
        /// only the client subfolder is deleted, and exceptions propagate to RemoveFiles, which
        /// logs them.
        /// </summary>
        void RemoveMwdDirectory (string p, bool uninstall)
        {
            if (uninstall)
            {
                if (Directory.Exists(p))
                {
                    DirectoryInfo di = new DirectoryInfo(p);
                    DirectoryInfo[] directories= di.GetDirectories();
                    foreach(DirectoryInfo directory in directories)
                    {
                        try
                        {
                            string fullname = directory.FullName;
                            directory.Delete(true);
                            Trace.TraceInformation("RemoveMwdDirectory, removed: {0}", fullname);
                        }
                        catch { }
                    }
                }
            }
            else
            {
                string pathMwdNew = Path.Combine(p, "SoldaTo.Client.Windows.Desktop");
                if (Directory.Exists(pathMwdNew))
                {
                    Directory.Delete(pathMwdNew, true);
                    Trace.TraceInformation("RemoveMwdDirectory, removed: {0}", pathMwdNew);
                }
            }
        }


        void RemoveFiles(bool uninstall)
        {
            // Exceptions are logged rather than rethrown, so UninstallPreviousOnline still goes on
            // to remove the uninstaller registration after a failed delete.
            try { RemoveMwdDirectory(string.Format(@"{0}", mwdClientFolder), uninstall); }
            catch(Exception e) { Log.LogException(e); }
        }

        /// <summary>
        /// Runs the uninstall tool that CopyUninstall unpacked into the temp folder. Standard input
        /// and output are redirected so P_OutputDataReceived can answer the tool's prompt. The exit
        /// code is returned, and UninstallPreviousOnline treats only 0 as success.
        /// </summary>
        int SoldaToUninstall()
        {
            string pathMwdUninstall = string.Format(@"{0}\WanPath.Uninstall\SoldaTo.Uninstall.exe", tempFolder);
            string processArgs= "";
            Trace.TraceInformation("SoldaToUninstall, path: {0}, args: {1}", pathMwdUninstall, processArgs);
            Trace.Flush();
            // Prepare the process to run
            Process process = new Process();
            // Enter in the command line arguments, everything you would enter after the executable name itself
            process.StartInfo.FileName = pathMwdUninstall;
            process.StartInfo.Arguments = processArgs;
            // Do you want to show a console window?
            process.StartInfo.CreateNoWindow = true;
            // UseShellExecute must be false for the standard input and output redirection below to
            // be allowed.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardInput = true;
            process.OutputDataReceived += new DataReceivedEventHandler(P_OutputDataReceived);
            // Run the external process & wait for it to finish
            process.Start();

            // Must come after Start. Reading output asynchronously lets a "kill" line reach the
            // handler while this thread blocks in WaitForExit.
            process.BeginOutputReadLine();


            processStreamWriter = process.StandardInput;
            process.WaitForExit();
            // Closes standard input after the tool exits, covering the case where the tool never
            // asked about running processes and the handler never closed it.
            if (processStreamWriter != null)
            {
                processStreamWriter.Close();
            }
            Trace.TraceInformation("SoldaToUninstall, exitCode: {0}", process.ExitCode);
            return process.ExitCode;
        }
        
        /// <summary>
        /// Runs on the output-reading thread and reacts only to a line that is exactly "kill"; a
        /// null end-of-stream line is ignored. Silent mode answers "Y". Interactive mode answers
        /// "Y" for OK and "N" for Cancel. In both cases the input is closed so the tool sees no
        /// further input.
        /// </summary>
        private void P_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data) && e.Data == "kill")
            {
                if (isSilent)
                {
                    processStreamWriter.WriteLine("Y");
                    processStreamWriter.Close();
                }
                else
                {
                    var result = MessageBox.Show("There are running SoldaTo Mapper Client Processes." + Environment.NewLine + "Click OK to terminate them.", "Terminate MWD Mapper Client Processes", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    if (result == DialogResult.OK)
                    {
                        processStreamWriter.WriteLine("Y");
                    }
                    else if (result == DialogResult.Cancel)
                    {
                        processStreamWriter.WriteLine("N");
                    }
                    processStreamWriter.Close();
                }
            }
        }

        /// <summary>
        /// Unpacks and runs the uninstall tool. Only on exit code 0 are the client files and the
        /// uninstaller registration removed. Any other code throws, leaving files and registry
        /// untouched.
        /// </summary>
        void UninstallPreviousOnline(bool uninstall)
        {
            CopyUninstall();
            int exitCode = SoldaToUninstall();
            if (exitCode == 0)
            {
                RemoveFiles(uninstall);
                RegistryManager reg = new RegistryManager();
                reg.RemoveUninstaller();
            }
            else
            {
                throw new Exception("MWD Mapper Client processes still running");
            }
        }
        /// <summary>
        /// Looks for a registration of an older MSI-based install and, if one is found, removes it
        /// through its stored uninstall string.
        /// </summary>
        void UninstallPreviousInstallShield()
        {
            RegistryManager reg = new RegistryManager();
            RegistryManager.ResponseSearchPreviousMwdInstallShield resp = reg.SearchPreviousMwdInstallShield();
            if (resp.Exists)
            {
                UninstallPreviousInstallShield(resp.UninstallString);
            }
        }
        /// <summary>
        /// Reuses the registry uninstall command by stripping the executable name and adding
        /// /quiet. For example "MsiExec.exe /X{id}" becomes " /X{id} /quiet". The loop waits in 500
        /// ms slices, pumping window messages so the UI stays responsive. An empty or null string
        /// skips the call and returns -1.
        /// </summary>
        int UninstallPreviousInstallShield(string unistallString)
        {
            if (!string.IsNullOrEmpty(unistallString))
            {
                string file = "MsiExec.exe";
                string args = string.Format("{0} /quiet", unistallString.Replace(file, ""));
                Process process = new Process();
                process.StartInfo.FileName = file;
                process.StartInfo.Arguments = args;
                if (process.Start())
                {
                    do
                    {
                        if (!process.HasExited)
                        {
                            Application.DoEvents();
                        }

                    } while (!process.WaitForExit(500));
                }
                Trace.TraceInformation("UnistallPreviousInstallShield: {0} {1}, ExitCode: {2}", file, args, process.ExitCode);
                return process.ExitCode;
            }
            return -1;
        }
        
        /// <summary>
        /// Public entry point. The flag only decides how much RemoveMwdDirectory deletes after a
        /// successful uninstall run.
        /// </summary>
        public void Uninstall(bool uninstall)
        {
            UninstallPreviousOnline(uninstall);
        }

        string GetInstallerExe()
        {
            System.Reflection.Assembly asm = GetType().Assembly;
            Version currentVersion = asm.GetName().Version;
            Uri uri = new Uri(asm.CodeBase);
            Trace.TraceInformation("GetInstallerExe, asm.CodeBase: {0}, localPath: {1}", asm.CodeBase, uri.LocalPath);
            return uri.LocalPath;
        }
        void CreateDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
        void CreateInitialDirectoryStructure()
        {
            CreateDirectory(tempFolder);
        }
        /// <summary>
        /// CreateDirectory skips folders that already exist, so the repeated client/program-data
        /// path is harmless. As a side effect this sets pathLocalDataInstaller to the Installer
        /// subfolder.
        /// </summary>
        void CreateDirectoryStructure()
        {
            CreateDirectory(string.Format(@"{0}\{1}", pathProgramFilesx86, "Dalradex"));
            CreateDirectory(string.Format(@"{0}", mwdClientFolder));
            CreateDirectory(programDataFolder);
            string pathLocalData = programDataFolder;
            CreateDirectory(pathLocalData + @"\Configuration");
            CreateDirectory(pathLocalData + @"\Uninstall");
            pathLocalDataInstaller = pathLocalData + @"\Installer";
            CreateDirectory(pathLocalDataInstaller);
            CreateDirectory(pathLocalData + @"\Temp");
            CreateDirectory(pathLocalData + @"\Cbfs");
        }
        void DownloadAndUnzip(string url, string tempZipFile, string destinationDirectory)
        {
            DownloadAndUnzip(url, tempZipFile, destinationDirectory, null);
        }

        /// <summary>
        /// Copies the named file from the installation files folder over tempZipFile, then unpacks
        /// it with the compression tool in the temp folder. If the source file is missing, the
        /// unzip runs on whatever tempZipFile already holds.
        /// </summary>
        void CopyAndUnzip(string fileName, string tempZipFile, string destinationDirectory, string tempUnzipDirectory)
        {
            string installationFile = string.Format(@"{0}{1}", installationFilesDirectory, fileName);
            if (File.Exists(installationFile))
            {
                File.Copy(installationFile, tempZipFile, true);
            }
            else
            {
                installationFile = string.Format(@"{0}\{1}", tempFolder, fileName);
            }
            Zip zip = new Zip(pathSoldaToZipExe);
            zip.Unzip(tempZipFile, destinationDirectory, tempUnzipDirectory);
        }

        /// <summary>
        /// Unpacks only when the download reports success and the zip file is present; otherwise
        /// the method returns without any signal to the caller.
        /// </summary>
        void DownloadAndUnzip(string url, string tempZipFile, string destinationDirectory, string tempUnzipDirectory)
        {
            Downloader OfflineInstallationDownloader = new Downloader(url, tempZipFile);
            if (OfflineInstallationDownloader.Download() && File.Exists(tempZipFile))
            {
                Zip zip = new Zip(pathSoldaToZipExe);
                zip.Unzip(tempZipFile, destinationDirectory, tempUnzipDirectory);
            }
        }
        /// <summary>
        /// Dots become dashes, so version 2.5.1 gives the suffix "2-5-1" in the folder name.
        /// </summary>
        string GetTempFolder()
        {
            string version = GetVersion().Replace(@".", "-");
            return string.Format(@"{0}\{2}\SoldaTo-Client-Windows\Temp\SoldaTo-Client-Windows-{1}", pathProgramFilesx86, version, "Dalradex");
        }
        string GetMwdClientFolder()
        {
            return string.Format(@"{0}\{1}\SoldaTo-Client-Windows", pathProgramFilesx86, "Dalradex");
        }
        void CopyZip()
        {
            // Puts the compression tool where the Zip helper looks for it (pathSoldaToZipExe).
            // Every later unzip depends on this copy.
            ProgressBar.NextStep("Copying file - SoldaTo.Compress.exe");
            File.Copy(string.Format(@"{0}{1}", installationFilesDirectory, "SoldaTo.Compress.exe"), string.Format(@"{0}\SoldaTo.Compress.exe", tempFolder), true);
        }

        void CopyUninstall()
        {
            ProgressBar.NextStep("Copying file - SoldaTo.Uninstall");
            // The archive is unpacked into the WanPath.Uninstall subfolder of the temp folder,
            // which is the exact location SoldaToUninstall starts the tool from.
            CopyAndUnzip("DalraDex.Uninstall.zip", string.Format(@"{0}\WanPath.Uninstall.zip", tempFolder), string.Format(@"{0}\WanPath.Uninstall", tempFolder), null);
        }
        public void RunMwdClient(string ServerUrl, string UserMode, string DriveLetter)
        {
            string arguments = "";
            if (!string.IsNullOrEmpty(ServerUrl)) arguments += " /s " + ServerUrl;
            if (!string.IsNullOrEmpty(UserMode)) arguments += " /u " + UserMode;
            if (!string.IsNullOrEmpty(DriveLetter)) arguments += " /d " + DriveLetter;
            Process pro = new Process() { StartInfo = { FileName = string.Format(@"{0}\SoldaTo.Client.Windows.Desktop\MappedDrive.Client.Windows.Desktop.exe", mwdClientFolder), Arguments = arguments } };
            pro.Start();
        }

        /// <summary>
        /// InstallStep1 sets at most one of these flags. Both stay false only if the step did not
        /// finish.
        /// </summary>
        public struct InstallStep1Reponse
        {
            public bool RebootRequiredToContinueInstallation;
            public bool InstallStepFinishedSuccesfully;
        }

        public struct InstallStep2Reponse
        {
            public bool RebootRequiredAfterInstallation;
            public bool Success;
        }

        /// <summary>
        /// If the .NET 4.5 install needs a reboot, the step stops there with
        /// RebootRequiredToContinueInstallation set and the compression tool is not copied, so
        /// InstallStep1 must be rerun after the restart. Otherwise the tool is copied and the step
        /// reports success.
        /// </summary>
        public InstallStep1Reponse InstallStep1()
        {
            InstallStep1Reponse reponse = new InstallStep1Reponse();
            CreateInitialDirectoryStructure();
            ProgressBar.NextStep("Installing .NET framework 4.5");
            NetFramework netFx = new NetFramework();
            if (!netFx.InstallNet45Full(tempFolder).RebootRequired)
            {
                CopyZip();
                ProgressBar.NextStep("Uninstalling old version");
                try
                {
                    reponse.InstallStepFinishedSuccesfully = true;
                }
                catch (Exception)
                {
                    reponse.InstallStepFinishedSuccesfully = false;
                }
            }
            else
            {
                reponse.RebootRequiredToContinueInstallation = true;
            }
            return reponse;

        }

        /// <summary>
        /// Stores every client setting for the silent path. InstallStep2 later passes them all as
        /// quoted MSI properties.
        /// </summary>
        public void SetMwdCommandLineArgumentsForSilentInstall(string serverUrl, string userMode, string driveLetter, string mapAtStartUp, string rememberMe, string showRecentFilesAndFolders, string openOfficeFilesOnline, string showExplorer, string enableDlp, string createShortcut, string addExplorerMenu, string cacheExpiresIn, string cacheItemsExpireIn, string timeoutRequestIn)
        {
            _serverUrl = serverUrl;
            _username = userMode;
            _driveLetter = driveLetter;
            _mapAtStartup = mapAtStartUp;
            _rememberMe = rememberMe;
            _showRecentFilesAndFolders = showRecentFilesAndFolders;
            _openOfficeFiles = openOfficeFilesOnline;
            _showExplorer = showExplorer;
            _enableDlp = enableDlp;
            _createShortcut = createShortcut;
            _addExplorerMenu = addExplorerMenu;
            _cacheExpiresIn = cacheExpiresIn;
            _cacheItemsExpireIn = cacheItemsExpireIn;
            _timeoutRequestIn = timeoutRequestIn;
        }

        public void EnableDlp(string enableDlp)
        {
            _enableDlp = enableDlp;
        }

        public void SetOpenOfficeFiles(string openOfficeFilesOnline)
        {
            _openOfficeFiles = openOfficeFilesOnline;
        }

        public void SetCreateShortcut(string createShortcut)
        {
            _createShortcut = createShortcut;
        }

        public void SetAddExplorerMenu(string addExplorerMenu)
        {
            _addExplorerMenu = addExplorerMenu;
        }

        public void SetCacheExpiresIn(string cacheExpiresIn)
        {
            _cacheExpiresIn = cacheExpiresIn;
        }

        public void SetCacheItemsExpireIn(string cacheItemsExpireIn)
        {
            _cacheItemsExpireIn = cacheItemsExpireIn;
        }

        public void SetTimeoutRequestIn(string timeoutRequestIn)
        {
            _timeoutRequestIn = timeoutRequestIn;
        }

        /// <summary>
        /// Doubles embedded quotes so a value can sit inside a quoted MSI property; a"b becomes
        /// a""b. Null stays null and concatenates as an empty property value.
        /// </summary>
        private static string MsiValue(string value)
        {
            return value == null ? null : value.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Removes the client from Windows startup, then runs msiexec /x on the fixed product code
        /// quietly and waits for it whatever its exit code. The same Process object is then
        /// restarted with /i arguments. The working directory is the installation files folder, so
        /// the relative "SoldaTo.Installer.msi" name resolves there.
        /// </summary>
        public InstallStep2Reponse InstallStep2()
        {
            InstallStep2Reponse reponse = new InstallStep2Reponse();
            ProgressBar.NextStep("Unregister MWD Windows Client from Windows startup");
            RegistryManager reg = new RegistryManager();
            reg.RemoveMwdFromStartup();
            ProgressBar.NextStep("Uninstall previous SoldaTo Client version");
            ProgressBar.AddProgressIncrement(10);
            try
            {
                string path = Path.Combine(mwdClientFolder, "SoldaTo.Client.Windows.Desktop", "office_settings.json");
                string pathMwdNew = string.Format(@"{0}{1}", GetInstallationFilesDirectory(), "SoldaTo.Installer.msi");
                string directory = Path.GetDirectoryName(pathMwdNew);
                Process mspexecProc = new Process();
                mspexecProc.StartInfo.FileName = "msiexec";
                mspexecProc.StartInfo.WorkingDirectory = directory;//setup directory
                mspexecProc.StartInfo.Arguments = " /x {620FCF2A-3446-42BE-9DE6-DAAD56056289} OPEN_OFFICE_FILES=\"" + MsiValue(_openOfficeFiles) + "\" SHOW_REMOVE_ALL_FILES_OPTION=\"No\" /qn";
                mspexecProc.StartInfo.UseShellExecute = false;
                mspexecProc.StartInfo.RedirectStandardError = true;
                mspexecProc.StartInfo.RedirectStandardOutput = true;
                mspexecProc.StartInfo.Verb = "runas";

                // process start
                mspexecProc.Start();

                mspexecProc.WaitForExit();

                ProgressBar.NextStep("Copy Files");
                ProgressBar.AddProgressIncrement(10);


                // The silent install passes every stored setting. The interactive install passes
                // only the properties that have individual setters, leaving server, user, drive
                // and the display options to the MSI defaults.
                if (isSilent)
                {
                    string arguments = " /i SoldaTo.Installer.msi SERVER_NAME=\"" + MsiValue(_serverUrl) + "\" USERNAME=\"" + MsiValue(_username) + "\" DRIVE_LETTER=\"" + MsiValue(_driveLetter) + "\" MAP_AT_STARTUP=\"" + MsiValue(_mapAtStartup) + "\" REMEMBER_ME=\"" + MsiValue(_rememberMe) + "\" OPEN_OFFICE_FILES=\"" + MsiValue(_openOfficeFiles) + "\" RECENT_FILES=\"" + MsiValue(_showRecentFilesAndFolders) + "\" SHOW_REMOVE_ALL_FILES_OPTION=\"No\" WINDOW=\"" + MsiValue(_showExplorer) + "\" ENABLE_DLP=\"" + MsiValue(_enableDlp) + "\" SHORTCUT=\"" + MsiValue(_createShortcut) + "\" MENU=\"" + MsiValue(_addExplorerMenu) + "\" CACHE_EXPIRES_IN=\"" + MsiValue(_cacheExpiresIn) + "\" CACHE_ITEMS_EXPIRE_IN=\"" + MsiValue(_cacheItemsExpireIn) + "\" TIMEOUT_REQUESTS_IN=\"" + MsiValue(_timeoutRequestIn) + "\" /qn";
                    mspexecProc.StartInfo.Arguments = arguments;
                }
                else
                {
                    mspexecProc.StartInfo.Arguments = " /i SoldaTo.Installer.msi OPEN_OFFICE_FILES=\"" + MsiValue(_openOfficeFiles) + "\" ENABLE_DLP=\"" + MsiValue(_enableDlp) + "\" SHORTCUT=\"" + MsiValue(_createShortcut) + "\" MENU=\"" + MsiValue(_addExplorerMenu) + "\" CACHE_EXPIRES_IN=\"" + MsiValue(_cacheExpiresIn) + "\" CACHE_ITEMS_EXPIRE_IN=\"" + MsiValue(_cacheItemsExpireIn) + "\" TIMEOUT_REQUESTS_IN=\"" + MsiValue(_timeoutRequestIn) + "\" /qn";
                }

                // process start
                mspexecProc.Start();
                mspexecProc.WaitForExit();

                // Windows Installer: 0 installed, 3010 installed and a restart is needed.
                reponse.RebootRequiredAfterInstallation = mspexecProc.ExitCode == 3010;
                reponse.Success = mspexecProc.ExitCode == 0 || reponse.RebootRequiredAfterInstallation;
                Trace.TraceInformation("InstallStep2, msiexec /i ExitCode: {0}", mspexecProc.ExitCode);
            }
            catch (Exception e)
            {
                // Any exception, such as msiexec failing to start, is logged and reported as a
                // failed install without a reboot request.
                reponse.RebootRequiredAfterInstallation = false;
                reponse.Success = false;
                Log.LogException(e);
            }
            // The client log folder is created whether or not the install succeeded.
            if (!Directory.Exists(MWDGlobals.SoldaToClientLogs))
            {
                Directory.CreateDirectory(MWDGlobals.SoldaToClientLogs);
            }
            return reponse;
        }

        /// <summary>
        /// Runs the bundled WebView2 bootstrapper silently and waits for it. It returns true only
        /// for exit code 0. A missing file or a start failure is logged and returns false.
        /// </summary>
        public bool InstallEdgeWebView2()
        {
            try
            {
                ProgressBar.NextStep("Installing Edge Runtime");
                string file = string.Format(@"{0}{1}", GetInstallationFilesDirectory(), "MicrosoftEdgeWebview2Setup.exe");
                Process p = new Process() { StartInfo = { FileName = file, Arguments = " /silent /install", UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, Verb = "runas" } };
                p.Start();
                p.WaitForExit();

                if(p.ExitCode == 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Treats the runtime as present when a "pv" value exists under any of three EdgeUpdate
        /// client keys, checked in order: 32-bit view, per-user, then native machine key. A missing
        /// key makes Registry.GetValue return null, which moves the check to the next key. An
        /// exception is traced and returns false.
        /// </summary>
        public bool IsWebView2Installed()
        {
            try
            {
                if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}", "pv", null) != null)
                {
                    return true;
                }
                else if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}", "pv", null) != null)
                {
                    return true;
                }
                else if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}", "pv", null) != null)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.Message);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Queues one association task per Office extension, each pointing at the client executable
        /// with its application's icon. All of them run together in fileMapperTasks.Run. Only .docx
        /// also passes the extra program list.
        /// </summary>
        public void OpenOfficeFilesWithClient()
        {
            Trace.TraceInformation("OpenOfficeFilesWithClient - Start");

            string MwdClientExePath = Path.Combine(mwdClientFolder, "SoldaTo.Client.Windows.Desktop", "MappedDrive.Client.Windows.Desktop.exe");
            string OfficeSettingsPath = Path.Combine(mwdClientFolder, "SoldaTo.Client.Windows.Desktop", "office_settings.json");
            AssociateOfficeFilesWithApplication fileMapperTasks = new AssociateOfficeFilesWithApplication(MwdClientExePath, OfficeSettingsPath);

            //Word
            string iconPath = Path.Combine(mwdClientFolder, "SoldaTo.Client.Windows.Desktop", "Office Icons", "Word.ico");
            string[] program = new string[] { "docxfile" };
            
            fileMapperTasks.AddTask(new SetFileAssociationTask(".doc", "mwdclientWordDoc", MwdClientExePath, iconPath));
            fileMapperTasks.AddTask(new SetFileAssociationTask(".docx", "mwdclientWordDocX", MwdClientExePath, iconPath,program));

            //Excel
            iconPath = Path.Combine(mwdClientFolder, "SoldaTo.Client.Windows.Desktop", "Office Icons", "Excel.ico");

            fileMapperTasks.AddTask(new SetFileAssociationTask(".xls", "mwdclientExcelXls", MwdClientExePath, iconPath));
            fileMapperTasks.AddTask(new SetFileAssociationTask(".xlsx", "mwdclientExcelXlsX", MwdClientExePath, iconPath));
            
            //PowerPoint
            iconPath = Path.Combine(mwdClientFolder, "SoldaTo.Client.Windows.Desktop", "Office Icons", "PowerPoint.ico");
            fileMapperTasks.AddTask(new SetFileAssociationTask(".ppt", "mwdclientPowerPointPpt", MwdClientExePath, iconPath));
            fileMapperTasks.AddTask(new SetFileAssociationTask(".pptx", "mwdclientPowerPointPptX", MwdClientExePath, iconPath));

            //Visio
            iconPath = Path.Combine(mwdClientFolder, "SoldaTo.Client.Windows.Desktop", "Office Icons", "Visio.ico");
            fileMapperTasks.AddTask(new SetFileAssociationTask(".vsd", "mwdclientVisioVsd", MwdClientExePath, iconPath));
            fileMapperTasks.AddTask(new SetFileAssociationTask(".vsdx", "mwdclientVisioVsdX", MwdClientExePath, iconPath));
            
            fileMapperTasks.Run();

            Trace.TraceInformation("OpenOfficeFilesWithClient - End");
        }

        /// <summary>
        /// Writes the client path under the machine-wide Run key only when no MWD_RunWithWindows
        /// value exists, so an existing entry is never overwritten. A key that cannot be opened
        /// yields null and nothing is written. Errors are traced, not thrown.
        /// </summary>
        public void MapClientAtStartUp()
        {
            try
            {
                string MwdClientExePath = Path.Combine(mwdClientFolder, "SoldaTo.Client.Windows.Desktop", "MappedDrive.Client.Windows.Desktop.exe");

                RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                if (rk != null && rk.GetValue("MWD_RunWithWindows") == null)
                {
                    rk.SetValue("MWD_RunWithWindows", MwdClientExePath);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message);
            }
        }

        /// <summary>
        /// Creates the logo folder if needed and gives up if it still does not exist. It fetches
        /// the server's login page and looks for the img tag starting with id LogoImage. If the tag
        /// embeds a base64 PNG, the text between the marker and the next quote is decoded and saved
        /// as logoImage.png. Otherwise a fixed image path is downloaded from the server into the
        /// same file.
        /// </summary>
        public void PullLogoFromServer(string serverUrl)
        {
            string MwdClientFolderPath = Path.Combine(mwdClientFolder, "SoldaTo.Client.Windows.Desktop");
            string logoFolder = MWDGlobals.SoldaToLogo;
            DirectoryInfo logoFolderDirectoryInfo = null;
            if (!Directory.Exists(logoFolder))
            {
                logoFolderDirectoryInfo = Directory.CreateDirectory(logoFolder);
            }
            else
            {
                logoFolderDirectoryInfo = new DirectoryInfo(logoFolder);
            }
            if (!logoFolderDirectoryInfo.Exists)
            {
                Trace.TraceError("Not enough access rights to create GUI folder (Logo download)");
                return;
            }
            string logoPath = Path.Combine(logoFolder, "logoImage.png");
            HTML html = new HTML();
            if (html.Fetch(string.Format("{0}/Account/Login",serverUrl)))
            {
                foreach (string image in html.GetImages())
                {
                    if (image.StartsWith("<img id=\"LogoImage\""))
                    {
                        // Splitting on the base64 marker gives exactly two parts for one embedded
                        // image. For src="data:image/png;base64,AAAA" the second part is AAAA",
                        // and the text before its first quote is the image data.
                        var parse = image.Split(new string[] { "png;base64," }, StringSplitOptions.None);
                        if (parse.Length == 2)
                        {
                            int pos = parse[1].IndexOf('"');
                            Image img;
                            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(parse[1].Substring(0, pos))))
                            {
                                img = Image.FromStream(ms);
                                // Saved while its stream is open, which Image.FromStream needs.
                                img.Save(logoPath, ImageFormat.Png);
                            }
                        }
                        else
                        {
                            using (WebClient wc = new WebClient())
                            {
                                wc.DownloadFile(string.Format("{0}/images/soldato-corplogo.png", serverUrl), logoPath);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Acts only if the client's exe.config exists; otherwise nothing is written. The
        /// underscore-prefixed parameters shadow the fields of the same names, so this method
        /// writes its arguments, not the stored values. driveLetter, userMode and the other string
        /// settings must not be null, because their Length, Trim and ToString calls would throw.
        /// </summary>
        public void ConfigureMWDClient(string serverUrl, string userMode, string driveLetter, string mapAtStartUp, string rememberMe, string showRecentFilesAndFolders, string showExplorer, string addExplorerMenu, string _cacheExpiresIn, string _cacheItemsExpireIn, string _timeoutRequestIn)
        {

            string useMyCurrentLogin = "False";
            string correctDriveLetter = String.Empty;
            // Normalises the drive: "X:" is kept, "X" becomes "X:", and anything else, such as
            // "None" or "XY", falls back to "W:".
            if (driveLetter.Length == 2 && char.IsLetter(driveLetter[0]) && driveLetter[1] == ':')
            {
                correctDriveLetter = driveLetter;
            }
            else if (driveLetter.Length == 1 && char.IsLetter(driveLetter[0]))
            {
                correctDriveLetter = String.Format("{0}:", driveLetter);
            }
            else
            {
                correctDriveLetter = "W:";
            }
            
            string MwdClientConfigPath = Path.Combine(mwdClientFolder, "SoldaTo.Client.Windows.Desktop", "MappedDrive.Client.Windows.Desktop.exe.config");

            if (File.Exists(MwdClientConfigPath))
            {
                System.Configuration.ExeConfigurationFileMap map = new System.Configuration.ExeConfigurationFileMap();
                map.ExeConfigFilename = MwdClientConfigPath;

                System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, System.Configuration.ConfigurationUserLevel.None);

                // Do config first
                config.AppSettings.Settings.Remove("ServerURL");
                config.AppSettings.Settings.Add("ServerURL", serverUrl);

                config.AppSettings.Settings.Remove("UseMyCurrentLogin");
                config.AppSettings.Settings.Add("UseMyCurrentLogin", useMyCurrentLogin);

                config.AppSettings.Settings.Remove("DriveLetter");
                config.AppSettings.Settings.Add("DriveLetter", correctDriveLetter);

                config.AppSettings.Settings.Remove("RemberMe");
                config.AppSettings.Settings.Add("RemberMe", rememberMe.ToString());

                config.AppSettings.Settings.Remove("MapOnStartUp");
                config.AppSettings.Settings.Add("MapOnStartUp", mapAtStartUp.ToString());

                config.AppSettings.Settings.Remove("UseThisConfig");
                // The UseThisConfig value depends on whether server, drive and user are all blank.
                // Otherwise it holds an 18-digit timestamp of the save.
                if (serverUrl.Trim().Length == 0 && driveLetter.Trim().Length == 0 && userMode.Trim().Length == 0)
                {
                    config.AppSettings.Settings.Add("UseThisConfig", DateTime.Now.ToString("no"));
                }
                else
                {
                    config.AppSettings.Settings.Add("UseThisConfig", DateTime.Now.ToString("yyyyMMddHHmmssffff"));
                }
                // The username is replaced only when one is given, so an empty value keeps the
                // existing entry.
                if (userMode.Length > 0)
                {
                    config.AppSettings.Settings.Remove("Username");
                    config.AppSettings.Settings.Add("Username", userMode);
                }

                config.AppSettings.Settings.Remove("ShowRecentFilesAndFolders");
                config.AppSettings.Settings.Add("ShowRecentFilesAndFolders", showRecentFilesAndFolders.ToString());

                config.AppSettings.Settings.Remove("ShowExplorer");
                config.AppSettings.Settings.Add("ShowExplorer", showExplorer.ToString());

                config.AppSettings.Settings.Remove("AddExplorerMenu");
                config.AppSettings.Settings.Add("AddExplorerMenu", addExplorerMenu.ToString());

                // Only integer strings are written. The field default "None" fails TryParse, which
                // leaves the existing interval in the config untouched; the same applies to the
                // two timeout settings below.
                if(!string.IsNullOrEmpty(_cacheExpiresIn) && int.TryParse(_cacheExpiresIn, out _))
                {
                    config.AppSettings.Settings.Remove("CacheRefreshInterval");
                    config.AppSettings.Settings.Add("CacheRefreshInterval", _cacheExpiresIn);
                }

                if (!string.IsNullOrEmpty(_cacheItemsExpireIn) && int.TryParse(_cacheItemsExpireIn, out _))
                {
                    config.AppSettings.Settings.Remove("FileCacheTimeout");
                    config.AppSettings.Settings.Add("FileCacheTimeout", _cacheItemsExpireIn);
                }

                if (!string.IsNullOrEmpty(_timeoutRequestIn) && int.TryParse(_timeoutRequestIn, out _))
                {
                    config.AppSettings.Settings.Remove("OperationTimeout");
                    config.AppSettings.Settings.Add("OperationTimeout", _timeoutRequestIn);
                }

                // Finally, save the configuration.
                config.Save(ConfigurationSaveMode.Full);
            }
        }
    }
}
