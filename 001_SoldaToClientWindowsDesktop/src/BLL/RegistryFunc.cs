using System;
using System.Deployment.Internal;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SoldaTo.Client.Windows.Desktop.BLL
{
    /// <summary>
    /// Writes only under HKEY_CURRENT_USER except SetAssociation, which writes to
    /// HKEY_CLASSES_ROOT.
    /// </summary>
    public class RegistryFunc
    {
        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        static void CreateFolderInNavigationBar32(string strGUID, string strFolderTitle, string strTargetFolderPath, string strIconPath)
        {
            //If we are using 64-bit version of the windows OS
            if (Environment.Is64BitOperatingSystem == true)
            {
                //Create a base registry edit node
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                //Create the folder key in the "Software/Classes/WOW6432Node/CLSID/"
                RegistryKey rkShellFolderCLS = rk.CreateSubKey(@"Software\Classes\WOW6432Node\CLSID\{" + strGUID + "}");
                //We need to set the default value of the folder node with the title
                rkShellFolderCLS.SetValue("", strFolderTitle, RegistryValueKind.String);
                //Set that the folder is pinned to the navigation bar and set the sorting order
                //1 is true, 0 is false
                rkShellFolderCLS.SetValue("System.IsPinnedToNameSpaceTree", 1, RegistryValueKind.DWord);
                // Lower SortOrderIndex places the entry higher in the navigation pane; this copy
                // uses 0x42, the native one 0x43.
                rkShellFolderCLS.SetValue("SortOrderIndex", 0x42, RegistryValueKind.DWord);
                //Registry node for the folder icon
                RegistryKey rkDefaultIcon = rkShellFolderCLS.CreateSubKey("DefaultIcon");
                //Set the path to the icon location: "pathToIcon",IconIndex
                rkDefaultIcon.SetValue("", strIconPath, RegistryValueKind.ExpandString);
                rkDefaultIcon.Close();

                //Create the registry folder node for "InProcServer32"
                RegistryKey rkInProcServer32 = rkShellFolderCLS.CreateSubKey(@"InProcServer32");
                //Set the value for in process server for the folder
                rkInProcServer32.SetValue("", @"%systemroot%\system32\shell32.dll", RegistryValueKind.ExpandString);
                rkInProcServer32.Close();

                //Create folder instance in the registry edit node
                RegistryKey rkInstance = rkShellFolderCLS.CreateSubKey("Instance");
                //Set the folder instance "CLSID" for the point to the Target Folder or URL
                rkInstance.SetValue("CLSID", "{0E5AAE11-A475-4c5b-AB00-C66DE400274E}", RegistryValueKind.String);
                rkInstance.Close();

                //Create the instance initialization property bag for the folder
                RegistryKey rkInitPropertyBag = rkShellFolderCLS.CreateSubKey(@"Instance\InitPropertyBag");
                //Set the attributes for the folder
                rkInitPropertyBag.SetValue("Attributes", 0x11, RegistryValueKind.DWord);
                //Set the Target Path for the folder
                rkInitPropertyBag.SetValue("TargetFolderPath", strTargetFolderPath, RegistryValueKind.ExpandString);
                rkInitPropertyBag.Close();

                //Set the Flags and Attributes for the folder
                RegistryKey rkShellFolder = rkShellFolderCLS.CreateSubKey("ShellFolder");
                rkShellFolder.SetValue("FolderValueFlags", 0x28, RegistryValueKind.DWord);
                // unchecked is needed because 0xF080004D exceeds int.MaxValue; the bits are stored
                // unchanged as a DWORD.
                rkShellFolder.SetValue("Attributes", unchecked((int)0xF080004D), RegistryValueKind.DWord);
                rkShellFolder.Close();

                //After the sucessful creation of the shell folder node
                //Close the folder key
                rkShellFolderCLS.Close();

                // Then We need to add value to the "Desktop" key, this will add the folder under "This PC"
                RegistryKey rkMyComputer = rk.CreateSubKey(@"WOW6432Node\Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{" + strGUID + "}");
                rkMyComputer.SetValue("", strFolderTitle, RegistryValueKind.String);
                rkMyComputer.Close();

                //Hide the shortcut from the Desktop (may not be consistent accross Windows 10 builds..)
                RegistryKey rkHideDesktopIcon = rk.CreateSubKey(@"WOW6432Node\Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel");
                rkHideDesktopIcon.SetValue("{" + strGUID + "}", 1, RegistryValueKind.DWord);
                rkHideDesktopIcon.Close();
            }
        }

        static bool FolderExistsInNavigationBar32(string strGUID)
        {
            //If we are using 64-bit version of the windows OS
            if (Environment.Is64BitOperatingSystem == true)
            {
                //Create a base registry edit node
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                //Open the folder key in the "Software/Classes/WOW6432Node/CLSID/"
                RegistryKey rkShellFolderCLS = rk.OpenSubKey(@"Software\Classes\WOW6432Node\CLSID\{" + strGUID + "}");

                //Open the "Desktop" key of the folder under "This PC"
                RegistryKey rkMyComputer = rk.OpenSubKey(@"WOW6432Node\Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{" + strGUID + "}");

                // Both the CLSID key and the NameSpace entry must exist; either alone counts as
                // absent. The opened keys are not closed.
                return (rkShellFolderCLS != null && rkMyComputer != null);
            }
            // On a 32-bit OS there is no WOW6432Node copy, so this always reports false.
            return false;
        }

        static void RemoveFolderFromNavigationBar32(string strGUID)
        {
            //If we are using 64-bit version of the windows OS
            if (Environment.Is64BitOperatingSystem == true)
            {
                //Create a base registry edit node
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);

                //We need to remove the node in "Desktop", "Name Space", for the folder under "This PC"
                rk.DeleteSubKeyTree(@"Software\Classes\WOW6432Node\CLSID\{" + strGUID + "}", false);
                // The false argument makes deleting a missing key a no-op, so removal can run
                // repeatedly.
                rk.DeleteSubKey(@"WOW6432Node\Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{" + strGUID + "}", false);

                //Restore shortcut visibili
                using (RegistryKey rkHideDesktopIcon = rk.OpenSubKey(@"WOW6432Node\Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel", true))
                {
                    if (rkHideDesktopIcon != null)
                        rkHideDesktopIcon.DeleteValue("{" + strGUID + "}", false);
                }
                rk.Close();
            }
        }

        public static void CreateFolderInNavigationBar(string strGUID, string strFolderTitle, string strTargetFolderPath, string strIconPath)
        {
            RegistryKey rk;
            //If we are using 64-bit version of the windows OS
            if (Environment.Is64BitOperatingSystem == true)
            {
                //Create a base registry edit node
                rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                // On 64-bit Windows the WOW6432Node copy is written first so 32-bit processes also
                // see the folder; the native-view entries below follow in both cases.
                CreateFolderInNavigationBar32(strGUID, strFolderTitle, strTargetFolderPath, strIconPath);
            }
            else//For 32-bit OS
            {
                //Create a base registry edit node
                rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            }

            //Create the folder key in the "Software/Classes/CLSID/"
            RegistryKey rkShellFolderCLS = rk.CreateSubKey(@"Software\Classes\CLSID\{" + strGUID + "}");
            //We need to set the default value of the folder node with the title
            rkShellFolderCLS.SetValue("", strFolderTitle, RegistryValueKind.String);
            //Set that the folder is pinned to the navigation bar and set the sorting order
            //1 is true, 0 is false
            rkShellFolderCLS.SetValue("System.IsPinnedToNameSpaceTree", 1, RegistryValueKind.DWord);
            // Differs from the 0x42 used for the WOW6432Node copy, so the two registrations keep
            // distinct sort positions.
            rkShellFolderCLS.SetValue("SortOrderIndex", 0x43, RegistryValueKind.DWord);
            //Registry node for the folder icon
            RegistryKey rkDefaultIcon = rkShellFolderCLS.CreateSubKey("DefaultIcon");
            //Set the path to the icon location: "pathToIcon",IconIndex
            rkDefaultIcon.SetValue("", strIconPath, RegistryValueKind.ExpandString);
            rkDefaultIcon.Close();

            //Create the registry folder node for "InProcServer32"
            RegistryKey rkInProcServer32 = rkShellFolderCLS.CreateSubKey(@"InProcServer32");
            //Set the value for in process server for the folder
            rkInProcServer32.SetValue("", @"%systemroot%\system32\shell32.dll", RegistryValueKind.ExpandString);
            rkInProcServer32.Close();

            //Create folder instance in the registry edit node
            RegistryKey rkInstance = rkShellFolderCLS.CreateSubKey("Instance");
            //Set the folder instance "CLSID" for the point to the Target Folder or URL
            rkInstance.SetValue("CLSID", "{0E5AAE11-A475-4c5b-AB00-C66DE400274E}", RegistryValueKind.String);
            rkInstance.Close();

            //Create the instance initialization property bag for the folder
            RegistryKey rkInitPropertyBag = rkShellFolderCLS.CreateSubKey(@"Instance\InitPropertyBag");
            //Set the attributes for the folder
            rkInitPropertyBag.SetValue("Attributes", 0x11, RegistryValueKind.DWord);
            //Set the Target Path for the folder
            rkInitPropertyBag.SetValue("TargetFolderPath", strTargetFolderPath, RegistryValueKind.ExpandString);
            rkInitPropertyBag.Close();

            //Set the Flags and Attributes for the folder
            RegistryKey rkShellFolder = rkShellFolderCLS.CreateSubKey("ShellFolder");
            rkShellFolder.SetValue("FolderValueFlags", 0x28, RegistryValueKind.DWord);
            rkShellFolder.SetValue("Attributes", unchecked((int)0xF080004D), RegistryValueKind.DWord);
            rkShellFolder.Close();

            //After the sucessful creation of the shell folder node
            //Close the folder key
            rkShellFolderCLS.Close();

            // Then We need to add value to the "Desktop" key, this will add the folder under "This PC"
            RegistryKey rkMyComputer = rk.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{" + strGUID + "}");
            rkMyComputer.SetValue("", strFolderTitle, RegistryValueKind.String);
            rkMyComputer.Close();

            //Hide the shortcut from the Desktop (may not be consistent accross Windows 10 builds..)
            RegistryKey rkHideDesktopIcon = rk.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel");
            rkHideDesktopIcon.SetValue("{" + strGUID + "}", 1, RegistryValueKind.DWord);
            rkHideDesktopIcon.Close();

            //Schedule the removal of the CLSID and the shortcut at the next windows login
            //We create the run once
            // For this key (HKEY_CURRENT_USER) no UAC elevation prompt needed, if user is local Admin
            using (RegistryKey runOnceRegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", true))
            {
                // String.GetHashCode is not stable across processes on every runtime, so
                // RemoveFolderFromNavigationBar can compute a different suffix than the one
                // written here and leave the RunOnce values behind.
                string idx = strGUID.GetHashCode().ToString("X"); // just to maintain a unique KEY for RunOnce
                // Erase the CLSID
                string runOnceRegCmd1 =
                   "\"" + Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\reg.exe\" delete HKEY_CURRENT_USER\\Software\\Classes\\CLSID\\{"
                   + strGUID + "} /f";

                // Erase the shortcut from registry, to avoid being able to hide it, change CLSID, and use the explorer UI to unhide it
                string runOnceRegCmd2 =
                  "\"" + Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\reg.exe\" delete HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Desktop\\NameSpace\\{"
                  + strGUID + "} /f";

                // Only a well-formed GUID may go into the commands run at login
                if (Guid.TryParse(strGUID, out _))
                {
                    // Both values share the hash suffix; _1 deletes the CLSID key and _2 deletes
                    // the NameSpace entry at the next sign-in, so the shortcut lasts one session
                    // unless recreated.
                    runOnceRegKey.SetValue("RALTEZA_" + idx + "_1", runOnceRegCmd1, RegistryValueKind.String);
                    runOnceRegKey.SetValue("RALTEZA_" + idx + "_2", runOnceRegCmd2, RegistryValueKind.String);
                }
                runOnceRegKey.Close();
            }
        }

        public static void RemoveFolderFromNavigationBar(string strGUID)
        {
            RegistryKey rk;
            //If we are using 64-bit version of the windows OS
            if (Environment.Is64BitOperatingSystem == true)
            {
                //Create a base registry edit node
                rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                // Removes the WOW6432Node copy first, then the native view entries below.
                RemoveFolderFromNavigationBar32(strGUID);
            }
            else//For 32-bit OS
            {
                //Create a base registry edit node
                rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            }
            //We need to remove the node in "Desktop", "Name Space", for the folder under "This PC"
            rk.DeleteSubKeyTree(@"Software\Classes\CLSID\{" + strGUID + "}", false);
            rk.DeleteSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{" + strGUID + "}", false);

            //Remove shortcut visibility control registry
            using (RegistryKey rkHideDesktopIcon = rk.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel", true))
            {
                if (rkHideDesktopIcon != null)
                    rkHideDesktopIcon.DeleteValue("{" + strGUID + "}", false);
            }
            rk.Close();

            // Remove RunOnce eventual key that could have been left over, if we removed a Shortcut before going to next login, that ended before deleting it
            // For this key (HKEY_CURRENT_USER) no UAC elevation prompt needed, if user is local Admin
            using (RegistryKey runOnceRegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"))
            {
                string idx = strGUID.GetHashCode().ToString("X"); // just to maintain a unique KEY for RunOnce
                runOnceRegKey.DeleteValue("RALTEZA_" + idx + "_1", false);
                runOnceRegKey.DeleteValue("RALTEZA_" + idx + "_2", false);
                runOnceRegKey.Close();
            }
        }

        public static bool FolderExistsInNavigationBar(string strGUID)
        {
            RegistryKey rk;
            //If we are using 64-bit version of the windows OS
            if (Environment.Is64BitOperatingSystem == true)
            {
                //Create a base registry edit node
                rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            }
            else//For 32-bit OS
            {
                //Create a base registry edit node
                rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            }
            //Open the folder key in the "Software/Classes/CLSID/"
            RegistryKey rkShellFolderCLS = rk.OpenSubKey(@"Software\Classes\CLSID\{" + strGUID + "}");

            //Open the "Desktop" key of the folder under "This PC"
            RegistryKey rkMyComputer = rk.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{" + strGUID + "}");

            // Unlike the 32 variant, this checks only the native view, and the opened keys stay
            // unclosed.
            return (rkShellFolderCLS != null && rkMyComputer != null);
        }

        public static void SetAssociation(string Extension, string KeyName, string OpenWith, string FileDescription)
        {
            RegistryKey BaseKey;
            RegistryKey OpenMethod;
            RegistryKey Shell;
            // Writes to HKEY_CLASSES_ROOT, which for a non-elevated process maps to the user's
            // classes; Extension should include the leading dot.
            BaseKey = Registry.ClassesRoot.CreateSubKey(Extension);
            BaseKey.SetValue("", KeyName);
            OpenMethod = Registry.ClassesRoot.CreateSubKey(KeyName);
            OpenMethod.SetValue("", FileDescription);
            OpenMethod.CreateSubKey("DefaultIcon").SetValue("", "\"" + OpenWith + "\",0");
            Shell = OpenMethod.CreateSubKey("Shell");
            // Quoting the path and %1 keeps paths with spaces as single arguments; edit and open
            // run the same command.
            Shell.CreateSubKey("edit").CreateSubKey("command").SetValue("", "\"" + OpenWith + "\" \"%1\"");
            Shell.CreateSubKey("open").CreateSubKey("command").SetValue("", "\"" + OpenWith + "\" \"%1\"");
            BaseKey.Close();
            OpenMethod.Close();
            Shell.Close();

            RegistryKey UserChoice = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + Extension, true);
            if (UserChoice != null)
            {
                // Deleting UserChoice drops the user's chosen handler so Explorer falls back to
                // the ProgID set above.
                UserChoice.DeleteSubKey("UserChoice", false);
                UserChoice.Close();
            }

            // Tell explorer the file association has been changed
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }

        public static void FrequentlyUsedFilesAndFolders(bool showFolders)
        {
            // Returns null if the Explorer key is missing, which would make SetValue throw.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer", true);

            // Both ShowFrequent and ShowRecent are switched together; there is no way to set them
            // separately here.
            if (showFolders == true)
            {
                rk.SetValue("ShowFrequent", 1);
                rk.SetValue("ShowRecent", 1);
            }
            else
            {
                rk.SetValue("ShowFrequent", 0);
                rk.SetValue("ShowRecent", 0);
            }

            // Tell explorer the file association has been changed
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
