using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.OS.Registry.Applications
{
    /// <summary>
    /// Per-user settings for this executable: the browser emulation mode under FeatureControl and
    /// the SecureProtocols mask under Internet Settings.
    /// </summary>
    public class InternetExplorer
    {
        private const string InternetExplorerRootKey = @"Software\Microsoft\Internet Explorer";
        private const string BrowserEmulationKey = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";
        private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private const string SecureProtocolsKey = "SecureProtocols";
        private const int SecurityProtocolsValue = 0x00000A80; //TLS1.0 and TLS1.1 and TLS1.2 enabled

        /// <summary>
        /// Returns false only when the key can't be opened or created, or on a security or access
        /// error. Other exceptions propagate.
        /// </summary>
        public static bool SetBrowserEmulationVersion(BrowserEmulationVersion browserEmulationVersion)
        {
            bool result = false;
            try
            {
                RegistryKey featureControlRootKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(BrowserEmulationKey, true);

                if (featureControlRootKey == null)
                {
                    featureControlRootKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(BrowserEmulationKey);
                }

                if (featureControlRootKey != null)
                {
                    // The value is named after the executable's file name without its directory,
                    // so it applies to that file name wherever it is launched from.
                    string applicationName = Path.GetFileName(
                        Environment.GetCommandLineArgs()[0]);

                    // Default deletes the value instead of storing it, and passing false means a
                    // missing value is not an error.
                    if (browserEmulationVersion != BrowserEmulationVersion.Default)
                    {
                        // if it's a valid value, update or create the value
                        featureControlRootKey.SetValue(applicationName,
                        (int)browserEmulationVersion,
                        RegistryValueKind.DWord);
                    }
                    else
                    {
                        // otherwise, remove the existing value
                        featureControlRootKey.DeleteValue(applicationName, false);
                    }

                    result = true;
                }
            }
            catch (SecurityException)
            {
                // The user does not have the permissions required to read from the registry key.
            }
            catch (UnauthorizedAccessException)
            {
                // The user does not have the necessary registry rights.
            }

            return result;
        }

        /// <summary>
        /// Returns whether the stored value equals the requested one after the update.
        /// </summary>
        public static bool SetSecurityProtocolsValue(SecureProtocols securityProtocolsValue)
        {
            bool result = false;
            try
            {
                RegistryKey featureControlRootKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(InternetSettings, true);

                if (featureControlRootKey != null)
                {
                    // Expects SecureProtocols to exist as a DWORD. A missing value makes this cast
                    // throw, and that exception is not caught here.
                    int currentValueEnabled = (int)featureControlRootKey.GetValue(SecureProtocolsKey);
                    // Writes only when the current value differs from the constant. For example,
                    // if the current value is 0x0A80 and 0x0A00 is requested, nothing is written
                    // and the result is false.
                    if (currentValueEnabled != SecurityProtocolsValue)
                    {
                        featureControlRootKey.SetValue(SecureProtocolsKey,
                        (int)securityProtocolsValue,
                        RegistryValueKind.DWord);
                    }

                    result = ((int)featureControlRootKey.GetValue(SecureProtocolsKey) == (int)securityProtocolsValue);
                }
            }
            catch (SecurityException)
            {
                // The user does not have the permissions required to read from the registry key.
            }
            catch (UnauthorizedAccessException)
            {
                // The user does not have the necessary registry rights.
            }
            return result;
        }

        /// <summary>
        /// Returns -1 when the key or value is missing, or when access is denied.
        /// </summary>
        public static int GetSecurityProtocolsValue()
        {
            try
            {
                RegistryKey featureControlRootKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(InternetSettings, true);

                if (featureControlRootKey != null)
                {
                    return (int)featureControlRootKey.GetValue(SecureProtocolsKey, -1);
                }
            }
            catch (SecurityException)
            {
                // The user does not have the permissions required to read from the registry key.
            }
            catch (UnauthorizedAccessException)
            {
                // The user does not have the necessary registry rights.
            }

            return -1;
        }

        public static BrowserEmulationVersion GetBrowserEmulationVersion()
        {
            BrowserEmulationVersion result = BrowserEmulationVersion.Default;

            try
            {
                RegistryKey featureControlRootKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(BrowserEmulationKey, true);

                if (featureControlRootKey != null)
                {
                    string applicationName = Path.GetFileName(
                        Environment.GetCommandLineArgs()[0]);

                    object value = featureControlRootKey.GetValue(
                        applicationName, null);

                    if (value != null)
                    {
                        // The number is cast without validation, so an unknown value comes back as
                        // an undefined enum member.
                        result = (BrowserEmulationVersion)Convert.ToInt32(value);
                    }
                }
            }
            catch (SecurityException)
            {
                // The user does not have the permissions required to read from the registry key.
            }
            catch (UnauthorizedAccessException)
            {
                // The user does not have the necessary registry rights.
            }

            return result;
        }

    }
}
