/*
 * Stops the product's Windows services and unregisters their executables through the InstallUtil
 * tool of the running .NET runtime. UnInstallServices first stops three services by name. It then
 * runs InstallUtil /u on two executables under the given Program Files (x86) path. Each tool run
 * is waited for and its exit code traced. Install builds the same quoted argument without /u.
 */
namespace SoldaTo.Uninstall.BLL
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;

    public class ServiceManager
    {
        private string netFrameworkPath;

        public ServiceManager()
        {
            // InstallUtil.exe is taken from the folder of the runtime this process runs on, so the
            // tool's bitness matches the process.
            netFrameworkPath = RuntimeEnvironment.GetRuntimeDirectory();
        }

        public void UnInstallServices(string pathProgramFilesx86)
        {
            Trace.TraceInformation("UnInstallServices, stop services");

            var mwdPortBridgeService = new WindowsService(WindowsService.MwdService.MwdPortBridgeService);
            // Services are stopped before their executables are unregistered; Stop skips missing
            // or non-running services, but a Stop that times out throws out of this method before
            // any uninstall runs.
            mwdPortBridgeService.Stop();

            var mwdService = new WindowsService(WindowsService.MwdService.MwdService);
            mwdService.Stop();

            var soldaToService = new WindowsService(WindowsService.MwdService.SoldaToService);
            soldaToService.Stop();

            Trace.TraceInformation("UnInstallServices, uninstall");

            // With pathProgramFilesx86 "C:\Program Files (x86)" the argument becomes /u followed
            // by the quoted full path; the quotes keep the spaces inside one argument.
            this.Uninstall(string.Format(@"{0}\Wanpath\SoldaTo\Service\SoldaTo.Service.exe", pathProgramFilesx86));            
            this.Uninstall(string.Format(@"{0}\Wanpath\SoldaTo\PortBridgeService\PortBridge.exe", pathProgramFilesx86));            
        }

        private void Install(string servicePath)
        {
            string path = string.Format("\"{0}\"", servicePath);
            InstallUtil(path);
        }

        private int InstallUtil(string arg)
        {
            try
            {
                string path = string.Format("{0}\\InstallUtil.exe", netFrameworkPath);
                Trace.TraceInformation("InstallUtil, path: {0}, arg: {1}", path, arg);
                var p = new Process();
                p.StartInfo.FileName = path;
                p.StartInfo.Arguments = arg;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                p.Start();
                p.WaitForExit();
                Trace.TraceInformation("InstallUtil, ExitCode: {0}", p.ExitCode);
                // A failure to start the tool is logged and mapped to -1; otherwise the tool's own
                // exit code is returned once it has exited.
                return p.ExitCode;
            }
            catch (Exception ex)
            {
                Log.Exc(ex);
                return -1;
            }
        }

        private void Uninstall(string servicePath)
        {
            string path = string.Format(" /u \"{0}\"", servicePath);
            InstallUtil(path);
        }
    }
}
