/*
 * Builds the main window's view model at startup from one of three sources. If any command-line
 * argument is present, those arguments are overlaid on the saved user settings. Otherwise, on the
 * first start after the installation settings file has been written, its values are merged into
 * the saved settings, the server's supported sign-in methods are recorded, and the run time is
 * stamped. Otherwise the saved user settings are used as they are. Every path ends with the same
 * drive letter, username and remember-me handling.
 */
using System.IO;
using AlviZa.LogServiceBLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Models;
using SoldaTo.Client.Windows.Desktop.ElleVio.Models.Serializers;
using SoldaTo.Client.Windows.Desktop.ElleVio.Services;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using SoldaTo.Client.Windows.Desktop.SoldaToClientBLL.ViewModels;
using SoldaTo.Client.Windows.Desktop.Properties;
using Settings = SoldaTo.Client.Windows.Desktop.Properties.Settings; // not BLL.Settings, also imported here
using SoldaTo.Client.Windows.Desktop.SoldaToClientBLL.CommandLineArgumentEngineBLL.Models;
using SoldaTo.Client.Windows.Desktop.BLL;
using SoldaTo.Client.Windows.Desktop.BLL.UserConfiguration;
using System;

namespace SoldaTo.Client.Windows.Desktop.SoldaToClientBLL.Tasks
{
    public class LoadMainWindowViewModel
    {
        private IApplicationServices _applicationServices;
        private CommandLineArgumentModel _commandLineArgModel;

        public LoadMainWindowViewModel(IApplicationServices applicationServices, CommandLineArgumentModel commandLineArgumentModel)
        {
            _applicationServices = applicationServices;
            _commandLineArgModel = commandLineArgumentModel;
        }

        public MainWindowViewModel Run()
        {
            MainWindowViewModel mwViewModelFinal = new MainWindowViewModel();

            if (_commandLineArgModel.HasAnyParameterSet())
            {
                mwViewModelFinal = MainWindowViewModel.CreateViewModelFromUserSettings();
                mwViewModelFinal.Update(_commandLineArgModel);
            }
            else
            {
                var installSettingsFileInfo = new FileInfo(_applicationServices.AppPathsService.InstallationUserSettingsFilePath);
                // This branch runs only when the installation file was written after the time
                // stamped at the end of this branch, so each new write of the file is handled
                // once.
                if (Settings.Default.FirstTimeRunAfterInstall < installSettingsFileInfo.LastWriteTime)
                {
                    // The cleared copy flag set inside CopyUserSettings is written out by one of
                    // the later Save calls in this branch.
                    CopyUserSettings();
                    var installationSettingsSerializer = new BinarySerializer<InstallationUserSettings>();
                    var installationSettingsOpr = installationSettingsSerializer.Deserialize(_applicationServices.AppPathsService.InstallationUserSettingsFilePath);
                    // If deserialization fails, no installation values are applied and
                    // mwViewModelFinal stays the default instance created at the start. The time
                    // stamp below is still written, so the same file is not retried.
                    if (installationSettingsOpr.Success)
                    {
                        var intallationSettings = installationSettingsOpr.Result;
                        // Upgrade runs before the installation values are assigned, so those
                        // values override anything it restores.
                        Settings.Default.Upgrade();
                        Log.LogInformation("MainWindowViewModel.Run, applying installation settings: {0}", intallationSettings);
                        if (intallationSettings.ShowExplorer.HasValue)
                        {
                            Settings.Default.ShowExplorer = intallationSettings.ShowExplorer.Value;
                        }
                        if (intallationSettings.ShowRecentFilesAndFolders.HasValue)
                        {
                            Settings.Default.ShowRecentFilesAndFolders = intallationSettings.ShowRecentFilesAndFolders.Value;
                        }
                        if (intallationSettings.AddExplorerContextMenu.HasValue)
                        {
                            Settings.Default.AddExplorerMenu = intallationSettings.AddExplorerContextMenu.Value;
                        }
                        if (intallationSettings.MapOnStartup.HasValue)
                        {
                            Settings.Default.MapOnStartup = intallationSettings.MapOnStartup.Value;
                        }
                        int num;
                        // These cache and timeout values arrive as strings. A value that fails
                        // TryParse leaves the current setting unchanged: "30" sets 30, while "30m"
                        // is ignored.
                        if (intallationSettings.CacheExpiresIn.HasValue && int.TryParse(intallationSettings.CacheExpiresIn.Value, out num))
                        {
                            Settings.Default.CacheRefreshInterval = num;
                        }
                        if (intallationSettings.CacheItemsExpireIn.HasValue && int.TryParse(intallationSettings.CacheItemsExpireIn.Value, out num))
                        {
                            Settings.Default.FileCacheTimeout = num;
                        }
                        if (intallationSettings.TimeoutRequestsIn.HasValue && int.TryParse(intallationSettings.TimeoutRequestsIn.Value, out num))
                        {
                            Settings.Default.OperationTimeout = num;
                        }
                        Settings.Default.Save();
                        mwViewModelFinal = MainWindowViewModel.CreateViewModelFromUserSettings();
                        mwViewModelFinal.Update(intallationSettings);
                    }

                    if (!string.IsNullOrEmpty(mwViewModelFinal.ServerUrl))
                    {
                        SupportedAuths supportedAuths = null;
                        try
                        {
                            // The ADFS and SAML flags are stored only when Initialized.Result is
                            // true. Any exception is swallowed, so startup continues with the
                            // previously saved flags.
                            var mwdServer = new MwdServer(mwViewModelFinal.ServerUrl, false, string.Empty);
                            if (mwdServer.Initialized.Result)
                            {
                                supportedAuths = mwdServer.GetSupportedAuths();
                                Settings.Default.ADFSEnabled = supportedAuths.ADFSEnabled;
                                Settings.Default.ADFSRequired = supportedAuths.ADFSRequired;
                                Settings.Default.SAMLEnabled = supportedAuths.SAMLEnabled;
                                Settings.Default.SAMLRequired = supportedAuths.SAMLRequired;
                            }
                        }
                        catch { }
                    }

                    // Stamping the current time makes later starts skip this branch until the
                    // installation file is written again. The Save also persists the ADFS and SAML
                    // flags set above.
                    Settings.Default.FirstTimeRunAfterInstall = DateTime.Now;
                    Settings.Default.Save();
                }
                else
                {
                    mwViewModelFinal = MainWindowViewModel.CreateViewModelFromUserSettings();
                }
            }

            // This runs on every path, with "W:" passed alongside the current drive letter.
            mwViewModelFinal.DriveLetter = _applicationServices.UtilityService.ProcessDriveLetter(
                mwViewModelFinal.DriveLetter, "W:");
            mwViewModelFinal.Username = _applicationServices.UtilityService.ProcessUsername(mwViewModelFinal.Username);
            // Without remember-me, both the username and the password are cleared, whichever
            // source filled them, including a username given with /u.
            if (!mwViewModelFinal.RememberMe)
            {
                mwViewModelFinal.Username = mwViewModelFinal.Password = string.Empty;
            }

            return mwViewModelFinal;
        }

        void CopyUserSettings()
        {
            try
            {
                // The flag makes this a one-time attempt. It is cleared even when ServerURL was
                // already set and no copy was made. An exception before the clear leaves the flag
                // set for the next first-run pass.
                if (Settings.Default.CopyUserConfigurationFromSoldaToClientWindowsDesktopExe)
                {
                    if (String.IsNullOrEmpty(SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.ServerURL))
                    {
                        var mwdconfig = new MwdConfig();
                        mwdconfig.CopyConfiguration();
                    }

                    SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.CopyUserConfigurationFromSoldaToClientWindowsDesktopExe = false;
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Error on copy configuration from SoldaTo.Client.Windows.Desktop.exe");
            }

        }
    }
}
