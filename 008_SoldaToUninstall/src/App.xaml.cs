/*
 * Runs the uninstall from the startup handler. It first makes sure a running client instance is
 * closed and sets up optional daily trace logging under the uninstall folder. It then asks
 * ProcessManager to close the client applications. Only if that succeeds does it remove the
 * desktop and Start Menu shortcuts and reset document file associations, each step isolated so one
 * failure does not stop the rest. The exit code reflects only whether the applications were
 * closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS.Tasks;
using SoldaTo.Uninstall.BLL;

namespace SoldaTo.Uninstall
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Stays false unless CloseSoldaToApplications returns true, so the early return, any
            // exception and a failed close all lead to exit code -1 in the finally block.
            bool allOK = false;

            try
            {
                InstanceRunning instanceRunning = new InstanceRunning();
                string[] processeNames = { "MappedDrive.Client.Windows.Desktop", "SoldaTo.Client.Windows.Desktop" };

                // A running instance under this identifier gets a wait value of 30 * 1000 = 30000
                // to close; if that fails the user is told, and the return still passes through
                // finally, so the app shuts down with -1.
                if (instanceRunning.IsProcessRunning("02639d71-0935-35e8-9d1b-9dd1a2a34627"))
                {
                    bool result = instanceRunning.CloseRunningProcess("02639d71-0935-35e8-9d1b-9dd1a2a34627", 30 * 1000);
                    if (!result)
                    {
                        MessageBox.Show("Please close any working instances of MWD Client and start uninstaller again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // Builds Program Files (x86)\Dalradex\SoldaTo-Client-Windows\Uninstall one level
                // at a time. The log folder lives under it.
                Client.Windows.Desktop.ElleVio.OS.OS oS = new Client.Windows.Desktop.ElleVio.OS.OS();
                string progFilesx86 = oS.PathProgramFilesx86();
                string folder = Path.Combine(progFilesx86, "Dalradex");
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                folder = Path.Combine(folder, "SoldaTo-Client-Windows");
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                folder = Path.Combine(folder, "Uninstall");
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                string pathLogsFolder = Path.Combine(folder, "Logs");

                // Logging is opt-in: the Logs folder and listener exist only when EnableLog is
                // set, though the log path is still traced.
                if (BLL.Settings.EnableLog)
                {
                    if (!Directory.Exists(pathLogsFolder))
                        Directory.CreateDirectory(pathLogsFolder);

                    // One file per day, named Log_ followed by the local date as yyyyMMdd, so runs
                    // on the same day share a file name.
                    string filepath = Path.Combine(pathLogsFolder, String.Format("Log_{0}.txt", DateTime.Now.ToString("yyyyMMdd")));

                    TextWriterTraceListener myTextListener = new TextWriterTraceListener(filepath, "myListener");
                    myTextListener.TraceOutputOptions = TraceOptions.DateTime;
                    // Registering in the global Trace.Listeners sends every later Trace call in
                    // the process to this file.
                    Trace.Listeners.Add(myTextListener);
                }

                string version = String.Format("{0}", typeof(App).Assembly.GetName().Version);

                Trace.TraceInformation("SoldaTo.Client.Windows.Desktop.Uninstall {0}", version);
                Trace.TraceInformation("Log path: {0}", pathLogsFolder);

                // Flushing here gets the version header written even if a later step fails.
                Trace.Flush();

                // Collects one message per failed cleanup step; each step catches its own
                // exception so the steps after it still run.
                string errors = "";
                try
                {
                    BLL.Log.Msg(String.Format("Close MWD Applications"));
                    ProcessManager pManager = new ProcessManager();
                    allOK = pManager.CloseSoldaToApplications();
                }
                catch (Exception ex)
                {
                    BLL.Log.Exc(ex);
                    errors += String.Format("Application can't close SoldaTo applications, error: {0}; ", ex.Message);
                }

                // Shortcut and association cleanup is skipped entirely when the applications could
                // not be closed.
                if (allOK)
                {
                    try
                    {
                        BLL.Log.Msg(String.Format("Remove MWD shortcut from desktop"));
                        Desktop dHelper = new Desktop();
                        dHelper.DeleteDesktopShortcut();
                    }
                    catch (Exception ex)
                    {
                        BLL.Log.Exc(ex);
                        errors += String.Format("Application can't remove MWD shortcut, error: {0}; ", ex.Message);
                    }

                    try
                    {
                        BLL.Log.Msg(String.Format("Remove MWD shortcut from Start Menu"));
                        Desktop dHelper = new Desktop();
                        dHelper.DeleteFromStartMenu();
                    }
                    catch (Exception ex)
                    {
                        BLL.Log.Exc(ex);
                        errors += String.Format("Application can't remove MWD shortcut from Start Menu, error: {0}; ", ex.Message);
                    }

                    try
                    {
                        BLL.Log.Msg(String.Format("Restore file association for office"));
                        string baseFolder = Path.Combine(progFilesx86, "Dalradex", "SoldaTo-Client-Windows", "SoldaTo.Client.Windows.Desktop");
                        List<string> allKeys = new List<string>();
                        allKeys.Add("mwdclientWordDoc");
                        allKeys.Add("mwdclientWordDocX");
                        allKeys.Add("mwdclientExcelXls");
                        allKeys.Add("mwdclientExcelXlsX");
                        allKeys.Add("mwdclientPowerPointPpt");
                        allKeys.Add("mwdclientPowerPointPptX");
                        allKeys.Add("mwdclientVisioVsd");
                        allKeys.Add("mwdclientVisioVsdX");

                        // Running ftype with nothing after the equals sign clears the open command
                        // of each file type before FileAssociations restores associations based on
                        // the client install folder.
                        foreach (string keyName in allKeys)
                        {
                            string command = String.Format("ftype {0}=", keyName);
                            Client.Windows.Desktop.ElleVio.OS.CMD.Run(command);
                        }

                        FileAssociations fAssociations = new FileAssociations(baseFolder);
                        fAssociations.RestoreFileAssociations();
                    }
                    catch (Exception ex)
                    {
                        BLL.Log.Exc(ex);
                        errors += String.Format("Application can't remove MWD file association, error: {0}; ", ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside the inner steps, such as folder creation or log setup, are only
                // logged, and allOK keeps its current value.
                BLL.Log.Exc(ex);
            }
            finally
            {
                // Exit code 0 when the applications were closed and -1 otherwise; failures in the
                // later cleanup steps do not change it.
                if (allOK)
                {
                    Current.Shutdown();
                }
                else
                {
                    Current.Shutdown(-1);
                }
            }
        }

        /// <summary>
        /// Deletes the folder and everything under it, and does nothing when it does not exist.
        /// </summary>
        void RemoveFolder(string folder)
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
    }
}
