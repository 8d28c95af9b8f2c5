/*
 * Translates .NET file attributes into shell item attribute flags, and builds a map from file
 * extension to icon location by reading HKEY_CLASSES_ROOT. The icon map serves file items to tell
 * which extensions already have a registered icon.
 */
using LogicNP.EZNamespaceExtensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using static System.IO.FileAttributes;
using static LogicNP.EZNamespaceExtensions.NSEItemAttributes;

namespace SoldaTo.NamespaceExtension
{
    public static class ExtensionUtils
    {
        public static NSEItemAttributes ConvertFileAttributes(FileAttributes fileAttributes)
        {
            // Starts with no flags; only read-only, hidden, compressed and encrypted carry over,
            // and all other attributes are dropped.
            var result = (NSEItemAttributes)0;

            if (fileAttributes.HasFlag(ReadOnly)) result |= SFGAO_READONLY;
            if (fileAttributes.HasFlag(Hidden)) result |= SFGAO_HIDDEN;
            if (fileAttributes.HasFlag(Compressed)) result |= SFGAO_COMPRESSED;
            if (fileAttributes.HasFlag(Encrypted)) result |= SFGAO_ENCRYPTED;

            return result;
        }
        public static Dictionary<string, string> GetTypeDefaultIcons()
        {
            try
            {
                var rootKey = Registry.ClassesRoot;

                IEnumerable<string> subKeyNames = rootKey.GetSubKeyNames().Distinct();

                var retValIcons = new Dictionary<string, string>();
                foreach (string subKeyName in subKeyNames)
                {
                    // Only subkeys whose name starts with "." are file extensions; other subkeys
                    // are ProgIDs and classes.
                    if (!string.IsNullOrEmpty(subKeyName) && subKeyName.IndexOf(".") == 0)
                    {
                        var ext = rootKey.OpenSubKey(subKeyName);
                        if (ext != null)
                        {
                            // The extension key's default value names the ProgID, e.g. ".txt" →
                            // "txtfile", whose DefaultIcon subkey is opened next.
                            var val = ext.GetValue("");
                            if (val != null)
                            {
                                string keyToSearch = val.ToString() + "\\DefaultIcon";

                                var defIcon = rootKey.OpenSubKey(keyToSearch);
                                if (defIcon != null)
                                {
                                    var val2 = defIcon.GetValue("");
                                    if (val2 != null)
                                    {
                                        // Quotes are stripped, e.g. "C:\app.exe",1 becomes
                                        // C:\app.exe,1; the key is stored lowercased.
                                        string finalVal = val2.ToString().Replace("\"", "");
                                        retValIcons.Add(subKeyName.ToLower(), finalVal);
                                    }
                                    defIcon.Close();
                                }
                                ext.Close();
                            }
                        }
                    }
                }

                rootKey.Close();

                return retValIcons;
            }
            catch (Exception er)
            {
                // Registry errors propagate to the caller; ExplorerFile replaces the map with an
                // empty one.
                throw er;
            }
        }

    }
}
