using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NamespaceExtensionInstaller
{
    /// <summary>
    /// Like RestartExplorerManager, but for the processes that lock the given files: Restart Manager
    /// shuts them down, the action runs, and they are restarted.
    /// </summary>
    public class RestartManager
    {
        /// <summary>
        /// Values follow the Restart Manager RM_SHUTDOWN_TYPE flags.
        /// </summary>
        [Flags]
        enum RM_SHUTDOWN_TYPE : uint
        {
            RmForceShutdown = 0x1
        }

        [DllImport("rstrtmgr.dll", EntryPoint = "RmStartSession", CharSet = CharSet.Auto)]
        static extern int RmStartSession(out IntPtr pSessionHandle, int dwSessionFlags, string strSessionKey);
        [DllImport("rstrtmgr.dll", EntryPoint = "RmEndSession")]
        static extern int RmEndSession(IntPtr pSessionHandle);
        [DllImport("rstrtmgr.dll", EntryPoint = "RmRegisterResources", CharSet = CharSet.Auto)]
        static extern int RmRegisterResources(
            IntPtr pSessionHandle,
            uint nFiles,
            string[] rgsFilenames,
            uint nApplications,
            IntPtr rgApplications,
            uint nServices,
            string[] rgsServiceNames);
        [DllImport("rstrtmgr.dll", EntryPoint = "RmShutdown")]
        static extern int RmShutdown(IntPtr pSessionHandle, RM_SHUTDOWN_TYPE lActionFlags, RM_WRITE_STATUS_CALLBACK fnStatus);
        [DllImport("rstrtmgr.dll", EntryPoint = "RmRestart")]
        static extern int RmRestart(IntPtr pSessionHandle, int dwRestartFlags, RM_WRITE_STATUS_CALLBACK fnStatus);

        delegate void RM_WRITE_STATUS_CALLBACK(uint nPercentComplete);

        /// <summary>
        /// How many times the whole shutdown, action, restart sequence is tried again after a failure.
        /// </summary>
        public int RetryCount { get; set; }

        /// <summary>
        /// Runs action (given the attempt number) while the processes locking files are shut down,
        /// then restarts them. exception is what the action threw on the last attempt. When Restart
        /// Manager cannot shut the processes down, the action is not run and nothing is reported,
        /// so the caller does the work itself.
        /// </summary>
        public void RestartProcessesLockingFiles(List<string> files, Action<object> action, bool forceShutdown, out Exception exception)
        {
            exception = null;
            for (var attempt = 0; attempt <= RetryCount; attempt++)
            {
                exception = null;
                try
                {
                    if (RmStartSession(out var handle, 0, Guid.NewGuid().ToString()) != 0)
                    {
                        continue;
                    }
                    try
                    {
                        if (RmRegisterResources(handle, (uint)files.Count, files.ToArray(), 0, IntPtr.Zero, 0, null) != 0
                            || RmShutdown(handle, forceShutdown ? RM_SHUTDOWN_TYPE.RmForceShutdown : 0, ReportPercentage) != 0)
                        {
                            continue;
                        }
                        try
                        {
                            action(attempt);
                        }
                        catch (Exception ex)
                        {
                            exception = ex;
                        }
                        RmRestart(handle, 0, ReportPercentage);
                    }
                    finally
                    {
                        RmEndSession(handle);
                    }
                    if (exception == null)
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"RestartProcessesLockingFiles, Restart Manager failed, {ex}");
                }
            }
        }

        /// <summary>
        /// Progress callback required by RmShutdown and RmRestart; progress is ignored.
        /// </summary>
        void ReportPercentage(uint percent)
        {
        }
    }
}
