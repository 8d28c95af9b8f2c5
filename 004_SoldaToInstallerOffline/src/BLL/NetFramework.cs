using System;
using System.Diagnostics;

namespace SoldaTo.Installer.Offline.BLL
{
    /// <summary>
    /// .NET Framework 4.5 (full), which the client needs. This installer itself runs on .NET
    /// Framework 4.8, so 4.5 is present whenever it runs: nothing is installed, no reboot.
    /// </summary>
    public class NetFramework
    {
        public class InstallResult
        {
            public bool RebootRequired;
        }

        public InstallResult InstallNet45Full(string tempFolder)
        {
            // ReflectionContext first shipped with .NET Framework 4.5.
            bool present = Type.GetType("System.Reflection.ReflectionContext", false) != null;
            Trace.TraceInformation("InstallNet45Full, .NET Framework 4.5 present: {0}", present);
            return new InstallResult { RebootRequired = false };
        }
    }
}
