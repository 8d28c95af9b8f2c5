/*
 * Holds the login form's starting values. CreateViewModelFromUserSettings fills it from the saved
 * settings and decrypts the saved password. The two Update overloads then lay command-line and
 * installation values over it, each touching only properties whose nullable value is set. Where
 * both overloads carry a property (MapOnStartup, ShowExplorer, ShowRecentFilesAndFolders), the
 * later call wins, so the caller's order decides.
 */
using System;
using AlviZa.LogServiceBLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Models;
using SoldaTo.Client.Windows.Desktop.Properties;
using SoldaTo.Client.Windows.Desktop.SoldaToClientBLL.CommandLineArgumentEngineBLL.Models;

namespace SoldaTo.Client.Windows.Desktop.SoldaToClientBLL.ViewModels
{
    /// <summary>
    /// The values the login form starts with: saved user settings, then the installer's settings
    /// or the command line, each overriding only what it carries.
    /// </summary>
    public class MainWindowViewModel
    {
        public string ServerUrl { get; set; } = string.Empty;
        public string DriveLetter { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        /// <summary>
        /// Never set from the command line or the installer; only the saved, decrypted password
        /// fills it.
        /// </summary>
        public string Password { get; set; } = string.Empty;
        public bool RememberMe { get; set; }
        public bool MapOnStartup { get; set; }
        public bool UseMyCurrentLogin { get; set; }
        /// <summary>
        /// Not read from user settings; only the command line sets it, otherwise it stays false.
        /// </summary>
        public bool QuietMode { get; set; }
        public bool ShowExplorer { get; set; }
        public bool ShowRecentFilesAndFolders { get; set; }

        public static MainWindowViewModel CreateViewModelFromUserSettings()
        {
            var settings = Settings.Default;
            var viewModel = new MainWindowViewModel
            {
                ServerUrl = settings.ServerURL,
                DriveLetter = settings.DriveLetter,
                Username = settings.Username,
                RememberMe = settings.RememberMe,
                MapOnStartup = settings.MapOnStartup,
                UseMyCurrentLogin = settings.UseMyCurrentLogin,
                ShowExplorer = settings.ShowExplorer,
                ShowRecentFilesAndFolders = settings.ShowRecentFilesAndFolders
            };
            // The password is saved protected; one that no longer decrypts is dropped.
            if (!string.IsNullOrEmpty(settings.Password))
            {
                // On failure the error is logged and the view model is still returned, with
                // Password left empty.
                try
                {
                    viewModel.Password = new BLL.DataProtection().Unprotect(settings.Password);
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "Can not decrypt password.");
                }
            }
            return viewModel;
        }

        public void Update(CommandLineArgumentModel model)
        {
            // Each line copies a value only when the argument was given; absent arguments keep the
            // saved value.
            if (model.ServerUrl.HasValue) ServerUrl = model.ServerUrl.Value;
            if (model.DriveLetter.HasValue) DriveLetter = model.DriveLetter.Value;
            if (model.RememberMe.HasValue) RememberMe = model.RememberMe.Value;
            if (model.MapOnStartUp.HasValue) MapOnStartup = model.MapOnStartUp.Value;
            if (model.QuietMode.HasValue) QuietMode = model.QuietMode.Value;
            if (model.ShowExplorer.HasValue) ShowExplorer = model.ShowExplorer.Value;
            if (model.ShowRecentFilesAndFolders.HasValue) ShowRecentFilesAndFolders = model.ShowRecentFilesAndFolders.Value;
            // "/u current" logs in with the Windows account (the engine keeps "current" as the
            // user name); any other value is the user name of a login with a password.
            if (model.Username.HasValue)
            {
                Username = model.Username.Value;
                // UseMyCurrentLogin is reset along with every user name: a name given without the
                // current-login flag sets it false even if the saved setting was true. When no
                // user name is given, both keep their saved values.
                UseMyCurrentLogin = model.UseMyCurrentLogin.HasValue && model.UseMyCurrentLogin.Value;
            }
        }

        public void Update(InstallationUserSettings installationSettings)
        {
            // Only these three display options come from the installer; server, letter and login
            // are left as they are.
            if (installationSettings.MapOnStartup.HasValue) MapOnStartup = installationSettings.MapOnStartup.Value;
            if (installationSettings.ShowExplorer.HasValue) ShowExplorer = installationSettings.ShowExplorer.Value;
            if (installationSettings.ShowRecentFilesAndFolders.HasValue) ShowRecentFilesAndFolders = installationSettings.ShowRecentFilesAndFolders.Value;
        }
    }
}
