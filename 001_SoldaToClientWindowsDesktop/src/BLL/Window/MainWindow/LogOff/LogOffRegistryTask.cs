/*
 * Undoes registry changes at log-off: it calls WinReg.RemoveCommandsFromRightClick and removes
 * each navigation-bar entry whose GUID is listed, separated by semicolons, in NavigationBarGUIDs.
 * One try block covers both steps, so an exception is logged and any remaining GUIDs are left in
 * place.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.OS.Registry;
using SoldaTo.Client.Windows.Desktop.Properties;
using System;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogOff
{
    public class LogOffRegistryTask
    {

        public void Run()
        {
            try
            {
                WinReg.RemoveCommandsFromRightClick(false);

                if (!string.IsNullOrEmpty(Settings.Default.NavigationBarGUIDs))
                {
                    char[] delimiterChars = { ';' };
                    // RemoveEmptyEntries drops the blanks left by leading, trailing or doubled
                    // semicolons, such as in ";a;;b;".
                    string[] guids = Settings.Default.NavigationBarGUIDs.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string gUID in guids)
                    {
                        RegistryFunc.RemoveFolderFromNavigationBar(gUID);
                    }
                }
            }
            catch (Exception exception)
            {
                AlviZa.LogServiceBLL.Log.LogException(exception, "");
            }
        }
    }
}
