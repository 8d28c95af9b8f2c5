/*
 * Ends running instances of the desktop client before uninstall, asking on the console first. The
 * public method checks one process name and turns any exception into false. A true result means
 * either no instance was running or all were killed after confirmation.
 */
namespace SoldaTo.Uninstall.BLL
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// ProcessManager manage with the application on launch or close
    /// </summary>
    public class ProcessManager
    {
        /// <summary>
        /// Close SoldaTo applications
        /// </summary>
        /// <returns>true if the application SoldaTo is Closed</returns>
        public bool CloseSoldaToApplications()
        {
            try
            {
                return CloseApplication("MappedDrive.Client.Windows.Desktop");
            }
            catch (Exception ex)
            {
                Trace.TraceError("CloseSoldaToApplications error, {0}", ex.Message);

                return false;
            }
        }

        private bool CloseApplication(string name)
        {
            // The name is matched without the .exe extension; an empty array means nothing is
            // running, so the method returns true without prompting.
            Process[] pname = Process.GetProcessesByName(name);
            if (pname.Length != 0)
            {
                Console.WriteLine("kill");
                // Only exactly "Y" kills the processes; "y", an empty line or null from closed
                // input returns false. Kill does not wait for the processes to exit.
                string input = Console.ReadLine();
                if (input == "Y")
                {
                    foreach (Process process in pname)
                    {
                        process.Kill();
                    }
                    return true;
                }
                return false;
            }
            return true;
        }
    }
}
