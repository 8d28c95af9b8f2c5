/*
 * Edits per-user registry state that Explorer reads: drive icons, a cascading SoldaTo context menu
 * filtered by AppliesTo search conditions, the quick-access recent and frequent lists, and a
 * lookup of Office executables. Menu and icon keys are created volatile, so they exist only in
 * memory for the loaded hive. AddCommandToRightClick also queues RunOnce reg.exe deletes of the
 * three menu roots, and RemoveCommandsFromRightClick clears those values by the same index. Only
 * GetCallaLixsForOtherUsers, AddDriveIcons and RemoveDriveIcons swallow registry errors; the other
 * methods let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.Caching;
using System.IO;
using System.Linq;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.OS.Registry
{
    public static class WinReg
    {
        /// <summary>
        /// Process-wide MemoryCache, shared with any other user of MemoryCache.Default;
        /// GetOfficeAppExecutables stores its map here under the key "OfficeExePaths".
        /// </summary>
        private static ObjectCache _officeAppExecutables = MemoryCache.Default;
        /// <summary>
        /// Maps each document extension to the executable name looked up under HKLM App Paths; two
        /// extensions share each executable, so a found executable is added under both keys.
        /// </summary>
        private static Dictionary<string, string> officeApps = new Dictionary<string, string>()
        {
            { ".doc"    , "winword.exe" },
            { ".docx"   , "winword.exe" },
            { ".xls"    , "excel.exe" },
            { ".xlsx"   , "excel.exe" },
            { ".ppt"    , "powerpnt.exe" },
            { ".pptx"   , "powerpnt.exe" },
        };
        /// <summary>
        /// Fallback for GetOfficeAppExecutables: the HKEY_CLASSES_ROOT protocol key whose
        /// DefaultIcon default value holds an executable path; its keys match officeApps one for
        /// one.
        /// </summary>
        private static readonly Dictionary<string, string> officeProtocols = new Dictionary<string, string>
        {
            { ".doc",  "ms-word" },
            { ".docx", "ms-word" },
            { ".xls",  "ms-excel" },
            { ".xlsx", "ms-excel" },
            { ".ppt",  "ms-powerpoint" },
            { ".pptx", "ms-powerpoint" },
        };

        /// <summary>
        /// Collects the subkey names under each HKU\&lt;sid&gt;\Network key into one list for all
        /// loaded user hives, without duplicates.
        /// </summary>
        public static List<string> GetCallaLixsForOtherUsers()
        {
            var userList = new List<string>();
            try
            {
                using (RegistryKey HKU = Microsoft.Win32.Registry.Users)
                {
                    // SID subkeys
                    foreach (string sid in HKU.GetSubKeyNames())
                    {
                        // Per-SID try: a hive that cannot be read is skipped and the other SIDs
                        // are still scanned; the outer catch returns whatever was gathered,
                        // possibly an empty list.
                        try
                        {
                            using (RegistryKey callaLixInfo = HKU.OpenSubKey(sid + @"\Network"))
                            {
                                // Drive letter subkeys
                                if (callaLixInfo != null)
                                {
                                    foreach (string driveLetter in callaLixInfo.GetSubKeyNames())
                                    {
                                        // List.Contains compares ordinally, so "Z" and "z" coming
                                        // from two users are both kept.
                                        if (!userList.Contains(driveLetter))
                                        {
                                            userList.Add(driveLetter);
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return userList;
        }

        /// <summary>
        /// For each drive, writes iconPath as the default value of
        /// HKCU\Software\Classes\Applications\Explorer.exe\Drives\&lt;letter&gt;\DefaultIcon; any
        /// exception ends the loop silently, keeping the drives already written.
        /// </summary>
        public static void AddDriveIcons(List<string> driveLetters, string iconPath)
        {
            try
            {
                using RegistryKey applications = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"Software\Classes\Applications");
                using RegistryKey k1 = applications?.CreateSubKey("Explorer.exe");
                using RegistryKey k2 = k1?.CreateSubKey("Drives");

                foreach (string driveLetter in driveLetters)
                {
                    // Trim strips colons only at both ends: "Z:" becomes "Z", while "Z:\" stays as
                    // it is because it ends with the backslash.
                    string drive = driveLetter.Trim(new char[] { ':' });
                    // Deleting first makes CreateSubKey build a new volatile key; an existing key
                    // would just be reopened and keep its old persistence.
                    k2?.DeleteSubKeyTree(drive, throwOnMissingSubKey: false);
                    using RegistryKey driveKey = k2?.CreateSubKey(drive, writable: true, RegistryOptions.Volatile);
                    using RegistryKey defaultIcon = driveKey?.CreateSubKey("DefaultIcon", writable: true, RegistryOptions.Volatile);
                    // An empty name sets the key's default value.
                    defaultIcon?.SetValue("", iconPath);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reverses AddDriveIcons and prunes parents left empty: first each drive key, then Drives
        /// if no drive keys remain, then Explorer.exe if it has no subkeys; Applications itself is
        /// kept.
        /// </summary>
        public static void RemoveDriveIcons(List<string> driveLetters)
        {
            try
            {
                var removeDriveKey = false;
                var removeExplorerKey = false;

                using RegistryKey applications = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"Software\Classes\Applications");
                using RegistryKey k1 = applications?.CreateSubKey("Explorer.exe");
                // CreateSubKey is used to open, so missing parents are created here and may then
                // be pruned below.
                using (RegistryKey k2 = k1?.CreateSubKey("Drives"))
                {
                    foreach (string driveLetter in driveLetters)
                    {
                        k2?.DeleteSubKeyTree(driveLetter.Trim(new char[] { ':' }), throwOnMissingSubKey: false);
                    }
                    // If k2 is null the comparison is null == 0, which is false, so nothing is
                    // pruned.
                    if (k2?.GetSubKeyNames()?.Length == 0)
                    {
                        removeDriveKey = true;
                    }
                }
                // Drives is deleted only after the using block has disposed k2's handle to it.
                if (removeDriveKey)
                {
                    k1?.DeleteSubKeyTree("Drives", throwOnMissingSubKey: false);
                }
                // Checked after the Drives delete, so Explorer.exe counts as empty once Drives is
                // gone and nothing else sits under it.
                if (k1?.GetSubKeyNames()?.Length == 0)
                {
                    removeExplorerKey = true;
                }
                if (removeExplorerKey)
                {
                    applications?.DeleteSubKeyTree("Explorer.exe", throwOnMissingSubKey: false);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sets ShowFrequent and ShowRecent together to DWORD 1 or 0 under HKCU Explorer; there is
        /// no catch, so open or write failures reach the caller.
        /// </summary>
        public static void FrequentlyUsedFilesAndFolders(bool showFolders)
        {
            RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer", true);
            if (showFolders)
            {
                key.SetValue("ShowFrequent", 1);
                key.SetValue("ShowRecent", 1);
            }
            else
            {
                key.SetValue("ShowFrequent", 0);
                key.SetValue("ShowRecent", 0);
            }
        }

        /// <summary>
        /// Builds a volatile cascading SoldaTo menu under three HKCU shell roots (folder
        /// background, folder, any file) holding one action named from menuName, then schedules
        /// RunOnce removal of those roots. The menuName prefix picks the placement: "Open " goes
        /// only on files, "Create " only on folders, and "Create " or "Share " nest one level
        /// deeper. Calling again with another menuName reuses the same root keys, so actions
        /// accumulate beside earlier ones.
        /// </summary>
        public static void AddCommandToRightClick(List<string> driveLettersList, string menuName, string applicationPathToExecute, string parameters, string iconPath)
        {
            string[] contextkeys = new string[]
            {
                @"Software\Classes\Directory\Background\shell\SoldaTo",
                @"Software\Classes\Directory\shell\SoldaTo",
                @"Software\Classes\*\shell\SoldaTo",
            };

            // filesPath stays empty when no drives are given, so a Create submenu's AppliesTo is
            // then an empty string.
            string filesPath = string.Empty;
            string filesQuery = $@"(NOT System.ParsingName:~>"":"")";
            string officeQuery = $@"System.FileExtension:(=.docx OR =.doc OR =.xlsx OR =.xls OR =.pptx)";  // These file types might be handled in "Open/Edit in Desktop App"

            if (driveLettersList.Count > 0)
            {
                // Example: drives ["Z:", "Y:"] give System.ParsingPath:(~<"Z:" OR ~<"Y:"), and
                // this clause is ANDed onto both queries.
                string drives = $@"System.ParsingPath:(~<""{string.Join("\" OR ~<\"", driveLettersList.ToArray())}"")";
                filesPath = drives;
                filesQuery += $" AND {drives}";
                officeQuery += $" AND {drives}";
            }

            uint lowAttributes = 0x0000FFFF;

            // Each pair bounds one numeric window: 0x20000 to 0x2FFFF is 131072 to 196607, that
            // bit plus any low 16 bits. The comparisons are numeric, so a value carrying two of
            // these bits, such as 0x60000, falls in none of the six windows.
            uint mincomp1 = 0x00020000; uint maxcomp1 = mincomp1 | lowAttributes;
            uint mincomp2 = 0x00040000; uint maxcomp2 = mincomp2 | lowAttributes;
            uint mincomp3 = 0x00080000; uint maxcomp3 = mincomp3 | lowAttributes;
            uint mincomp4 = 0x00100000; uint maxcomp4 = mincomp4 | lowAttributes;
            uint mincomp5 = 0x00200000; uint maxcomp5 = mincomp5 | lowAttributes;
            uint mincomp6 = 0x00400000; uint maxcomp6 = mincomp6 | lowAttributes;
            // onDemandMask is a single wide numeric window, 131072 to 4325376, not a bit test.
            uint noattr1 = 0x00020000; uint noattr2 = 0x00420000;

            string onDemandMask = @$"System.FileAttributes:>={noattr1} AND System.FileAttributes:<={noattr2}";
            string NTFSattrib = $@"(System.FileAttributes:>={mincomp1} AND System.FileAttributes:<={maxcomp1}) OR " +
              $@"(System.FileAttributes:>={mincomp2} AND System.FileAttributes:<={maxcomp2}) OR " +
              $@"(System.FileAttributes:>={mincomp3} AND System.FileAttributes:<={maxcomp3}) OR " +
              $@"(System.FileAttributes:>={mincomp4} AND System.FileAttributes:<={maxcomp4}) OR " +
              $@"(System.FileAttributes:>={mincomp5} AND System.FileAttributes:<={maxcomp5}) OR " +
              $@"(System.FileAttributes:>={mincomp6} AND System.FileAttributes:<={maxcomp6})";

            // filesQuery, used as the Share submenu's AppliesTo, gets the same wide window as
            // onDemandMask.
            filesQuery += @$" AND System.FileAttributes:>={noattr1} AND System.FileAttributes:<={noattr2}";

            // StartsWith here is case-sensitive and culture-aware; "Public" may appear anywhere in
            // the name.
            bool isOpen = menuName.StartsWith("Open ");
            bool isCreate = menuName.StartsWith("Create ");
            bool isShare = menuName.StartsWith("Share ");
            bool isPublic = menuName.Contains("Public");

            foreach (string keyname in contextkeys)
            {
                // The two Directory roots count as folders, and the * root as files.
                bool isDirectory = keyname.Contains(@"Directory");

                // Open/Edit only applies to files
                if (isOpen && isDirectory)
                    continue;

                // Create only applies to folders
                if (isCreate && !isDirectory)
                    continue;

                bool isBackground = keyname.Contains(@"Background");

                // Share without Public; this case takes onDemandMask as its AppliesTo.
                bool isShareBackgroud = isShare && !isPublic;  

                // 1 for the Background root and 0 otherwise; it is written only on Create or Share
                // submenus and on Open, Public or plain Share actions.
                int ImpliedSelectionModel = isBackground ? 1 : 0;
                // Volatile: the key is kept only in memory and is gone once the user hive is
                // unloaded. An existing root is reopened as it is, so earlier subkeys remain.
                Microsoft.Win32.RegistryKey rkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyname, writable: true, RegistryOptions.Volatile);

                // nothing to do
                if (rkey == null)
                    continue;

                // Add the top menu entry
                rkey.SetValue("MUIVerb", "SoldaTo");
                // An empty subcommands value makes the entry a cascade filled from its shell
                // subkeys.
                rkey.SetValue("subcommands", "");
                rkey.SetValue("icon", iconPath);

                // Strips the 7-character "Create " or 6-character "Share " prefix: "Share Public
                // Link" gives the action "Public Link", and isPublic stays true.
                string actionName = isCreate || isShare ? menuName.Substring(isCreate ? 7 : 6) : menuName;

                if (isCreate || isShare)
                {
                    // rkey now points at the nested submenu, so the action below lands under
                    // shell\Create or shell\Share rather than directly under the root.
                    rkey = rkey.CreateSubKey(isCreate ? @"shell\Create" : @"shell\Share", writable: true, RegistryOptions.Volatile);
                    rkey.SetValue("subcommands", "");
                    rkey.SetValue("AppliesTo", isCreate ? filesPath : filesQuery);
                    rkey.SetValue("ImpliedSelectionModel", ImpliedSelectionModel);
                }

                // The action subkey is named by the visible verb text, which is also set as its
                // default value below.
                using (RegistryKey actionKey = rkey.CreateSubKey($@"shell\{actionName}", writable: true, RegistryOptions.Volatile))
                {
                    // Public actions get the six attribute windows, and plain Share actions the
                    // single wide window.
                    if (isPublic || isShareBackgroud)
                        actionKey.SetValue("AppliesTo", isPublic ? NTFSattrib : onDemandMask);
                    
                    // Written after the line above, so for a name that is both Open and Public the
                    // Office filter wins.
                    if (isOpen)
                        actionKey.SetValue("AppliesTo", officeQuery);

                    if (isOpen || isPublic || isShareBackgroud)
                        actionKey.SetValue("ImpliedSelectionModel", ImpliedSelectionModel);

                    actionKey.SetValue("", actionName);
                    using (RegistryKey command = actionKey.CreateSubKey($@"command", writable: true, RegistryOptions.Volatile))
                    {
                        // Command line: the quoted executable, the parameters, then the shell's %V
                        // target wrapped in quotes and carets.
                        command?.SetValue("", $@"""{applicationPathToExecute}"" {parameters} ""^%V^""");
                    }
                }
                // Closes only the handle currently held in rkey, which is the submenu key when one
                // was created.
                rkey.Close();
            }

            // Each root gets a RunOnce value RALTEZAContext_<index> that runs reg.exe from the
            // System folder to delete it with /f, so a root left behind is removed at the next
            // logon. Indices 0 to 2 must match contextupdate in RemoveCommandsFromRightClick.
            using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", writable: true))
            {
                for (int i = 0; key != null && i < contextkeys.Length; i++)
                {
                    string deleteKey = contextkeys[i];
                    string regDelete = $@"""{System.Environment.GetFolderPath(System.Environment.SpecialFolder.System)}\reg.exe"" delete HKEY_CURRENT_USER\{deleteKey} /f";

                    key.SetValue($"RALTEZAContext_{i}", regDelete);
                }
            }
        }

        /// <summary>
        /// Deletes the menu roots plus the other listed shell keys, either from every hive under
        /// HKU or only from HKCU; only the HKCU path also clears the RunOnce values.
        /// </summary>
        public static void RemoveCommandsFromRightClick(bool allUsers)
        {
            Trace.TraceInformation($"RemoveCommandsFromRightClick, allUsers: {allUsers}");
            string[] contextkeys = new string[]
            {
                @"Software\Classes\Directory\Background\shell\SoldaTo",
                @"Software\Classes\Directory\shell\SoldaTo",
                @"Software\Classes\*\shell\SoldaTo",
                
                @"Software\Classes\*\shell\Bulk Upload",
                @"Software\Classes\*\shell\Create",
                @"Software\Classes\*\shell\Share",
                @"Software\Classes\*\shell\Open in Co-Edit Mode",

                @"Software\Classes\Directory\Background\shell\Bulk Upload",
                @"Software\Classes\Directory\Background\shell\Create",

                @"Software\Classes\Directory\shell\Bulk Upload",
                @"Software\Classes\Directory\shell\Create",

                @"Software\Classes\Directory\shell\Share",
            };

            // The all-users branch returns without touching RunOnce; a hive this process cannot
            // write makes OpenSubKey or the delete throw out of the method.
            if (allUsers)
            {
                foreach (var sid in Microsoft.Win32.Registry.Users.GetSubKeyNames())
                {
                    foreach (var key in contextkeys)
                    {
                        string keyPath = $"{sid}\\{key}";

                        using (RegistryKey currentUser = Microsoft.Win32.Registry.Users.OpenSubKey(keyPath, true))
                        {
                            if (currentUser != null)
                            {
                                // Opening only tests that the key exists and is writable; its
                                // handle is closed before the tree is deleted.
                                currentUser.Close();

                                // false: a key that has vanished in the meantime is not treated as
                                // an error.
                                Microsoft.Win32.Registry.Users.DeleteSubKeyTree(keyPath, false);

                                Trace.TraceInformation("RemoveCommandsFromRightClick, deleted key HKEY_USERS\\" + sid + "\\" + key);
                            }
                        }
                    }
                }
                return;
            }
            foreach (var key in contextkeys)
            {
                using (RegistryKey currentUser = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key, true))
                {
                    if (currentUser != null)
                    {
                        currentUser.Close();

                        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key, false);
                        Trace.TraceInformation(@"RemoveCommandsFromRightClick: Deleted key HKCU\" + key);
                    }
                }
            }

            // Same three roots in the same order as AddCommandToRightClick, so index i names the
            // same RunOnce value.
            string[] contextupdate = new string[]
            {
                @"Software\Classes\Directory\Background\shell\SoldaTo",
                @"Software\Classes\Directory\shell\SoldaTo",
                @"Software\Classes\*\shell\SoldaTo"
            };
            using (RegistryKey runOnce = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", writable: true))
            {
                for (int i = 0; i < contextupdate.Length; i++)
                {
                    // false ignores values that are not present.
                    runOnce.DeleteValue($"RALTEZAContext_{i}", false);
                }
            }
        }

        /// <summary>
        /// Maps the six officeApps extensions to executable paths. It returns the cached map if
        /// present; otherwise it uses the App Paths Path value combined with the executable name,
        /// or the protocol DefaultIcon text before its first comma. Extensions found by neither are
        /// left out, and when App Paths has no key for the executable the protocol fallback is not
        /// tried. The result, even partial or empty, is cached.
        /// </summary>
        public static Dictionary<string, string> GetOfficeAppExecutables()
        {
            char[] pathSeparator = new char[] { ',' };
            if (_officeAppExecutables.Contains("OfficeExePaths"))
                return _officeAppExecutables.Get("OfficeExePaths") as Dictionary<string, string>;

            Trace.TraceInformation($"GetOfficeAppExecutables: reading from Registry");

            var dict = new Dictionary<string, string>();

            foreach (var officeApp in officeApps)
            {
                using ( var root = Microsoft.Win32.Registry.LocalMachine )
                {
                    using (var appPath = root.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + officeApp.Value, false))
                    {
                        if (appPath != null)
                        {
                            var path = appPath.GetValue("Path");

                            if (path != null)
                            {
                                // Example: a Path of "C:\Office\" with winword.exe gives
                                // "C:\Office\winword.exe".
                                dict.Add(officeApp.Key, Path.Combine(path.ToString(), officeApp.Value));
                                continue;
                            }
                            else  // Read the Office protocol's default icon to collect installed Office path
                            if ( officeProtocols.TryGetValue(officeApp.Key, out string protocol) )
                            {
                                using (var root2 = Microsoft.Win32.Registry.ClassesRoot)
                                {
                                    using (var defaultIcon = root2.OpenSubKey(protocol + @"\DefaultIcon", false))
                                    {
                                        string configuredSource = defaultIcon?.GetValue(string.Empty)?.ToString();
                                        if (!string.IsNullOrEmpty(configuredSource))
                                        {
                                            // Ex.: "C:\\Program Files\\Microsoft Office\\root\\Office16\\WINWORD.EXE,0"
                                            configuredSource = configuredSource.Split(pathSeparator, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                                            // Empty only when the value holds nothing but commas.
                                            if (string.IsNullOrEmpty(configuredSource))
                                            {
                                                Trace.TraceInformation($"GetOfficeAppExecutables, {officeApp.Key} not found in AppPaths and {protocol}");
                                                continue;
                                            }
                                            dict.Add(officeApp.Key, configuredSource);

                                            continue;
                                        }

                                        Trace.TraceInformation($"GetOfficeAppExecutables, {officeApp.Key} not found in AppPaths and {protocol}");

                                        continue;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Absolute expiry: the entry is dropped five minutes after this call, however often it
            // is read.
            _officeAppExecutables.Set("OfficeExePaths", dict, new CacheItemPolicy() { AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(5.0) });
            return dict;
        }

    }
}
