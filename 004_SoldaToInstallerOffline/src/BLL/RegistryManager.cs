/*
 * Reads and edits the client's entries under HKEY_LOCAL_MACHINE, so changing anything needs write
 * access there. Both uninstall searches walk the native and the WOW6432Node Uninstall keys, which
 * 64-bit Windows keeps apart for 32-bit programs. They read each product's values through
 * GetString, which turns a missing key or value into an empty string, so the string tests never
 * meet null.
 */
using System;
using Microsoft.Win32;

namespace SoldaTo.Installer.Offline.BLL
{
    /// <summary>
    /// The client's entries in the machine registry: its start-up value (written by
    /// Installer.MapClientAtStartUp) and its entries under Add or Remove Programs.
    /// </summary>
    public class RegistryManager
    {
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "MWD_RunWithWindows";
        private static readonly string[] UninstallKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        /// <summary>
        /// When no match is found, Exists is false and UninstallString is null.
        /// </summary>
        public class ResponseSearchPreviousMwdInstallShield
        {
            public bool Exists;
            public string UninstallString;
        }

        public void RemoveMwdFromStartup()
        {
            using (RegistryKey run = Registry.LocalMachine.OpenSubKey(RunKey, true))
            {
                // The false argument makes a missing value a no-op instead of an exception, and ?.
                // skips a missing Run key.
                run?.DeleteValue(RunValue, false);
            }
        }

        /// <summary>Removes the Add or Remove Programs entries that start SoldaTo.Uninstall.exe.</summary>
        public void RemoveUninstaller()
        {
            foreach (string keyName in UninstallKeys)
            {
                using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(keyName, true))
                {
                    if (uninstall == null) continue;
                    foreach (string name in uninstall.GetSubKeyNames())
                    {
                        // The executable name is matched anywhere in the command, ignoring case,
                        // so quoted paths and arguments still match.
                        if (GetString(uninstall, name, "UninstallString").IndexOf("SoldaTo.Uninstall.exe", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // GetSubKeyNames returned an array before the loop, so deleting
                            // subkeys does not change what is enumerated. The false argument
                            // ignores a subkey that is already gone.
                            uninstall.DeleteSubKeyTree(name, false);
                        }
                    }
                }
            }
        }

        /// <summary>Finds a SoldaTo client installed by an InstallShield (MsiExec) package.</summary>
        public ResponseSearchPreviousMwdInstallShield SearchPreviousMwdInstallShield()
        {
            ResponseSearchPreviousMwdInstallShield response = new ResponseSearchPreviousMwdInstallShield();
            foreach (string keyName in UninstallKeys)
            {
                using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(keyName))
                {
                    if (uninstall == null) continue;
                    foreach (string name in uninstall.GetSubKeyNames())
                    {
                        string uninstallString = GetString(uninstall, name, "UninstallString");
                        // Both tests must hold: a display name starting with SoldaTo, ignoring
                        // case, and an uninstall command run through MsiExec.exe. The first match
                        // wins, and the native key is searched before WOW6432Node.
                        if (GetString(uninstall, name, "DisplayName").StartsWith("SoldaTo", StringComparison.OrdinalIgnoreCase)
                            && uninstallString.IndexOf("MsiExec.exe", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            response.Exists = true;
                            response.UninstallString = uninstallString;
                            return response;
                        }
                    }
                }
            }
            return response;
        }

        private static string GetString(RegistryKey parent, string subKey, string valueName)
        {
            using (RegistryKey key = parent.OpenSubKey(subKey))
            {
                // A value of another type, such as a number, also gives an empty string because of
                // the as cast.
                return key?.GetValue(valueName) as string ?? "";
            }
        }
    }
}
