/*
 * Removes the application's shortcuts during uninstall. The constructor resolves three paths: the
 * common desktop, a public desktop folder and a program folder under the common Start menu
 * Programs folder. The two delete methods act on those stored paths. Each one checks that its
 * target exists first, and logs any exception through Log.Exc instead of throwing, so a failed
 * removal does not stop the caller.
 */
namespace SoldaTo.Uninstall.BLL
{
    using System;
    using System.IO;

    public class Desktop
    {
        private string desktopPath;
        private string publicDesktopPath;
        private string startMenuShortcutPath;

        public Desktop()
        {
            desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

            // Falls back to ALLUSERSPROFILE when PUBLIC is unset or empty; if both are missing the
            // string stays null and the concatenation below yields just "\Desktop".
            string publicDirectory = Environment.GetEnvironmentVariable("PUBLIC");

            if (string.IsNullOrEmpty(publicDirectory))
            {
                publicDirectory = Environment.GetEnvironmentVariable("ALLUSERSPROFILE");
            }

            publicDirectory += @"\Desktop";

            publicDesktopPath = publicDirectory;

            // The whole "SoldaTo" folder under the common Start menu Programs folder, removed
            // recursively below.
            startMenuShortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "SoldaTo");
        }

        public void DeleteDesktopShortcut()
        {
            try
            {
                //Delete files on All Users Desktop
                string fileName = string.Format("{0}\\{1}.lnk", this.desktopPath, "SoldaTo Client Windows");

                if (System.IO.File.Exists(fileName))
                    System.IO.File.Delete(fileName);

            }
            catch (Exception ex)
            {
                Log.Exc(ex);
            }
        }

        public void DeleteFromStartMenu()
        {
            try
            {
                if (Directory.Exists(startMenuShortcutPath))
                {
                    Directory.Delete(startMenuShortcutPath, true);
                }
            }
            catch (Exception ex)
            {
                Log.Exc(ex);
            }
        }
    }
}
