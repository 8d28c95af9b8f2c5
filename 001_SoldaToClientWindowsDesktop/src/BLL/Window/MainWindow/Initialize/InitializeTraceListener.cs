/*
 * Prepares file logging for the current Windows user. It creates the program directory and the log
 * directory, then builds a log file named per day and per user. It grants that user read, write
 * and modify access, initializes the shared Log at the level captured in the constructor, and
 * writes the application version as a first entry. Any failure outside the inner try blocks shows
 * a Windows Forms error box and leaves LogIsInitialized false.
 */
using System;
using System.IO;
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS.WindowsAPI;
using AlviZa.LogServiceBLL;
using System.Security.Principal;
using SoldaTo.Client.Windows.Desktop.ElleVio;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using SoldaTo.Client.Windows.Desktop.Properties;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.Initialize
{
    public class InitializeTraceListener
    {
        public bool LogIsInitialized { get; private set; }
        
        private readonly int _logLevel;

        public InitializeTraceListener(ref int logLevel)
        {
            // The ref value is read once; later changes by the caller have no effect.
            _logLevel = logLevel;
        }

        public bool Run()
        {
            try
            {
                string desDir = SoldaTo.Client.Windows.Desktop.ElleVio.OS.WindowsAPI.Windows.GetProgramFilesDirectory() + @"\Wanpath";

                desDir += @"\SoldaTo-Client-Windows";

                // CreateDirectory does nothing if the folder already exists.
                System.IO.Directory.CreateDirectory(desDir);

                FileSystemAccess fsa = new FileSystemAccess();

                var userName = WindowsIdentity.GetCurrent().Name;

                try
                {
                    if (!Directory.Exists(MWDGlobals.SoldaToClientLogs))
                    {
                        Directory.CreateDirectory(MWDGlobals.SoldaToClientLogs);
                    }
                }
                catch (Exception)
                {
                }

                var nameParts = WindowsIdentity.GetCurrent().Name.Split('\\');
                var name = string.Join(".", nameParts);

                var logPath = $@"{MWDGlobals.SoldaToClientLogs}\Log_{DateTime.Now:yyyyMMdd}_{name}.log";

                try
                {
                    // Appending an empty string creates the file without altering existing
                    // content, so access can be set before Log.Init opens it; errors here are
                    // ignored and initialization continues.
                    File.AppendAllText(logPath, string.Empty);
                    fsa.FileNameGrantAccessRWM(logPath, userName);
                }
                catch (Exception)
                {
                }

                Log.Init(
                    _logLevel,
                    logPath);

                string appName = typeof(App).Assembly.GetName().Version.ToString();
                string ws = "SoldaTo.ClientWindows.Desktop " + appName;
                Log.LogInformation(ws);

                LogIsInitialized = true;
            }
            catch (Exception logInit)
            {
                System.Windows.Forms.MessageBox.Show(logInit.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                LogIsInitialized = false;
            }

            return LogIsInitialized;
        }
    }
}
