/*
 * Seeds a missing per-user configuration file from an earlier copy. CopyConfiguration opens the
 * roaming-and-local user configuration of the executable. Only when that configuration has no file
 * yet does it ask GetLatestConfigurationFilePath for the newest user.config found in related
 * folders. It then copies that file, under the same file name, into the current configuration
 * folder. Every failure is logged rather than thrown, so the application continues without a
 * seeded configuration.
 */
using AlviZa.LogServiceBLL;
using System;
using System.Configuration;
using System.IO;
using System.Linq;

namespace SoldaTo.Client.Windows.Desktop.BLL.UserConfiguration
{
    class MwdConfig
    {
        private string GetLatestConfigurationFilePath(string userConfigFolder)
        {
            string userConfigPath = "";
            DateTime? lastConfigWriteTime = null;

            // The call creates the folder if needed and leaves an existing one untouched. A folder
            // at a drive root has no grandparent, and the resulting null makes the next lines
            // throw; the caller's catch then logs it.
            Directory.CreateDirectory(userConfigFolder);
            var parent = Directory.GetParent(userConfigFolder);
            var grandparent = Directory.GetParent(parent.FullName);

            // Scans the directory two levels above the configuration folder. Each subfolder whose
            // path matches is searched one level deeper for a user.config file.
            foreach (var item in Directory.EnumerateDirectories(grandparent.FullName))
            {
                // The item value is a full path, so the substring can match anywhere in it. If the
                // scanned directory's own path contains the text, every subfolder qualifies.
                if (item.Contains("MappedDrive.Client.Window"))
                {
                    foreach (var configPath in Directory.EnumerateDirectories(item))
                    {
                        var userConfigFilePath = $@"{configPath}\user.config";
                        if (File.Exists(userConfigFilePath))
                        {
                            var fileWriteTime = new FileInfo(userConfigFilePath).LastWriteTimeUtc;

                            if (string.IsNullOrEmpty(userConfigPath))
                            {
                                userConfigPath = userConfigFilePath;
                                lastConfigWriteTime = fileWriteTime;
                            }
                            else
                            {
                                var publishTime = fileWriteTime;
                                // Only a strictly later write time replaces the current pick, so
                                // on equal times the first file found wins. An empty string is
                                // returned when no file is found.
                                if(publishTime > lastConfigWriteTime)
                                {
                                    userConfigPath = userConfigFilePath;
                                    lastConfigWriteTime = fileWriteTime;
                                }
                            }

                        }
                    }
                }
            }

            return userConfigPath;
        }

        public void CopyConfiguration()
        {
            try
            {
                Configuration configuration = null;
                try
                {
                    ConfigurationUserLevel userLevel = ConfigurationUserLevel.PerUserRoamingAndLocal;
                    configuration = ConfigurationManager.OpenExeConfiguration(userLevel);
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "MwdConfig, GetLatestConfigurationFile");
                }
                // A null configuration means opening it failed and was logged above. HasFile being
                // true means a file already exists, so nothing is copied over it.
                if (configuration != null && !configuration.HasFile)
                {
                    string userConfigPath = configuration.FilePath;
                    string userConfigFolder = Path.GetDirectoryName(userConfigPath);
                    if (!string.IsNullOrEmpty(userConfigFolder))
                    {
                        Directory.CreateDirectory(userConfigFolder);
                        var userConfigFilePath = GetLatestConfigurationFilePath(userConfigFolder);
                        if (!string.IsNullOrEmpty(userConfigFilePath))
                        {
                            var copyWorkingConfigFilePath = Path.Combine(userConfigFolder, Path.GetFileName(userConfigFilePath));

                            Log.LogInformation($"MwdConfig.CopyConfiguration, {userConfigFilePath} to {copyWorkingConfigFilePath}");
                            // With overwrite set to false, an existing destination file makes
                            // File.Copy throw IOException, which the outer catch logs.
                            File.Copy(userConfigFilePath, copyWorkingConfigFilePath, false);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Log.LogException(ex, "MwdConfig, CopyConfiguration");
            }
        }
    }
}
