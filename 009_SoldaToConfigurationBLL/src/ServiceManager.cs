/*
 * Registers two Windows services by running InstallUtil.exe, taken from the directory of the .NET
 * runtime the process is running on, against each service executable. InstallServices builds both
 * executable paths under the given Program Files (x86) folder and quotes each one. InstallUtil
 * then starts the tool without a window and waits for it to exit. It returns the tool's exit code,
 * or -1 after logging any exception.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SoldaToConfiguration.BLL
{
    public class ServiceManager
    {
        private string netFrameworkPath;

        public ServiceManager()
        {
            // This is the folder where InstallUtil.exe is expected.
            this.netFrameworkPath = RuntimeEnvironment.GetRuntimeDirectory();
        }

        public void InstallServices(string pathProgramFilesx86)
        {
            Trace.TraceInformation("InstallServices");

            this.Install($"{pathProgramFilesx86}\\Dalradex\\SoldaTo\\Service\\SoldaTo.Service.exe");
            this.Install($"{pathProgramFilesx86}\\Dalradex\\SoldaTo\\PortBridgeService\\PortBridge.exe");
        }

        private void Install(string servicePath)
        {
            // Quoting keeps a path containing spaces, such as one under Program Files, as a single
            // argument.
            string parameters = $"\"{servicePath}\"";
            this.InstallUtil(parameters);
        }

        private int InstallUtil(string arg)
        {
            try
            {
                string path = $@"{this.netFrameworkPath}\InstallUtil.exe";
                Trace.TraceInformation("InstallUtil, path: {0}, arg: {1}", path, arg);
                Process p = new Process();
                p.StartInfo.FileName = path;
                p.StartInfo.Arguments = arg;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                p.Start();
                // Blocking here makes ExitCode readable and makes the two installs run one after
                // another.
                p.WaitForExit();
                Trace.TraceInformation("InstallUtil, ExitCode: {0}", p.ExitCode);
                return p.ExitCode;
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                return -1;
            }
        }

        private void Uninstall(string servicePath)
        {
            string parameters = $" /u \"{servicePath}\"";
            this.InstallUtil(parameters);
        }
    }
}
