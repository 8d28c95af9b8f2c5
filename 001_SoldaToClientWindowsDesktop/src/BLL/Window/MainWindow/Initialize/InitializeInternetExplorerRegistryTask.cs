/*
 * Makes sure the embedded browser emulation is set to the version-11000 mode. If it already is,
 * Run returns true and nothing else happens. Otherwise it tries to write the setting and reports a
 * failure in a message box. It stores the outcome in the saved settings, starts a new copy of the
 * executable, and shuts this one down. The returned value is false when the write failed or threw.
 */
using System;
using System.Windows;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS.Registry.Applications;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using SoldaTo.Client.Windows.Desktop.Properties;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.Initialize
{
    public class InitializeInternetExplorerRegistryTask : BaseTask<bool>
    {
        public override bool Run()
        {
            var version = InternetExplorer.GetBrowserEmulationVersion();
            if (version == BrowserEmulationVersion.Version11000)
            {
                return true;
            }

            bool settingsSet = false;
            try
            {
                var settingsSetFramework64 = true;
                var settingsSetFramework32 = true;

                if (version != BrowserEmulationVersion.Version11000)
                {
                    settingsSetFramework64 = InternetExplorer.SetBrowserEmulationVersion(
                        BrowserEmulationVersion.Version11000
                    );
                }

                settingsSet = settingsSetFramework64 && settingsSetFramework32;
                if (!settingsSet)
                {
                    MessageBox.Show("Can not set IE Emulation for Internet Explorer", "Error", MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch (Exception e)
            {
                AlviZa.LogServiceBLL.Log.LogException(e, "");
                MessageBox.Show("Can not set IE Emulation for Internet Explorer", "Error", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                settingsSet = false;
            }

            // Saved before the restart so the new process can read it.
            Settings.Default.InternetExplorerSettingsIsSet = settingsSet;
            Settings.Default.Save();

            // The restart happens whether or not the setting was written.
            var restartProcess = new System.Diagnostics.Process();
            restartProcess.StartInfo.FileName = AppGlobals.ApplicationExePath;
            // App skips the single-instance check for this argument, since this process still
            // holds the mutex while it shuts down.
            restartProcess.StartInfo.Arguments = "noMutex";
            restartProcess.Start();

            // Shutdown only asks the application to exit, so the result is still returned to the
            // caller.
            Application.Current.Shutdown();
            return settingsSet;
        }
    }
}
