/*
 * Uses the Windows Restart Manager to stop the Explorer processes it can open, run a caller's
 * action, and restart them. Execute opens a session under a fresh GUID key and registers Explorer
 * instances by process ID and start time. It then force-stops them, runs the action, requests a
 * restart and ends the session. Each stage continues only when the previous native call returned
 * zero, and the finally blocks still restart and end the session if the action throws. The file
 * also holds the case-insensitive string-array lookup used for the keep list when deleting files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NamespaceExtensionInstaller
{
    public class RestartExplorerManager
    {
        /// <summary>
        /// Only RmForceShutdown is passed below. It lets shutdown go ahead even for applications
        /// that do not respond.
        /// </summary>
        [Flags]
        enum RM_SHUTDOWN_TYPE : uint
        {
            RmForceShutdown = 0x1,
            RmShutdownOnlyRegistered = 0x10
        }

        /// <summary>
        /// Matches the native layout. Restart Manager identifies a process by its ID plus its
        /// creation time, so a reused ID is not mistaken for another process.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        /// <summary>
        /// Each of these Restart Manager calls returns 0 on success and a Win32 error code
        /// otherwise, and Execute tests only for 0.
        /// </summary>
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
            RM_UNIQUE_PROCESS[] rgApplications,
            uint nServices,
            string[] rgsServiceNames);
        [DllImport("rstrtmgr.dll", EntryPoint = "RmShutdown")]
        static extern int RmShutdown(IntPtr pSessionHandle, RM_SHUTDOWN_TYPE lActionFlags, RM_WRITE_STATUS_CALLBACK fnStatus);
        [DllImport("rstrtmgr.dll", EntryPoint = "RmRestart")]
        static extern int RmRestart(IntPtr pSessionHandle, int dwRestartFlags, RM_WRITE_STATUS_CALLBACK fnStatus);

        [DllImport("kernel32.dll", EntryPoint = "GetProcessTimes")]
        static extern bool GetProcessTimes(IntPtr hProcess, out System.Runtime.InteropServices.ComTypes.FILETIME lpCreationTime, out System.Runtime.InteropServices.ComTypes.FILETIME lpExitTime, out System.Runtime.InteropServices.ComTypes.FILETIME lpKernelTime, out System.Runtime.InteropServices.ComTypes.FILETIME lpUserTime);
        
        /// <summary>
        /// Progress callback type for RmShutdown and RmRestart. ReportPercentage ignores the value.
        /// </summary>
        delegate void RM_WRITE_STATUS_CALLBACK(uint nPercentComplete);

        public RestartExplorerManager()
        {

        }

        public void Execute(Action action)
        {
            string sessionKey = Guid.NewGuid().ToString();

            // If the session cannot be started, Execute returns without running the action and
            // without raising an error.
            if (RmStartSession(out var handle, dwSessionFlags: 0, sessionKey) == 0)
            {
                Console.WriteLine("Restart Manager session created with ID {0}", sessionKey);
                try
                {
                    var processList = GetProcesses("explorer");
                    // Registers only processes, with no files and no services. If registration or
                    // shutdown fails, the action is skipped and Execute returns normally.
                    if (RmRegisterResources(handle, nFiles: 0, null, (uint)processList.Length, processList, nServices: 0, null) == 0)
                    {
                        Console.WriteLine("Successfully registered resources.");
                        if (RmShutdown(handle, RM_SHUTDOWN_TYPE.RmForceShutdown, ReportPercentage) == 0)
                        {
                            Console.WriteLine("Applications stopped successfully.\n");
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            Console.Write("Installing... ");
                            // Exceptions from action still restart the applications and end the
                            // session before they propagate.
                            try
                            {
                                action();
                                Console.WriteLine("Done.\n");
                            }
                            finally
                            {
                                Console.ResetColor();
                                // A restart flag of 0 asks Restart Manager to restart the
                                // applications it stopped in this session.
                                if (RmRestart(handle, 0, ReportPercentage) == 0)
                                {
                                    Console.WriteLine("Applications restarted successfully.");
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // The session is ended whenever it was opened, whether registration, shutdown
                    // or the action failed.
                    if (RmEndSession(handle) == 0)
                    {
                        Console.WriteLine("Restart Manager session ended.");
                    }
                }
            }
        }

        /// <summary>
        /// Builds one identity per accessible process with the given name. Only the creation time
        /// from GetProcessTimes is kept, and the other three times are discarded.
        /// </summary>
        RM_UNIQUE_PROCESS[] GetProcesses(string name)
        {
            var list = new List<RM_UNIQUE_PROCESS>();

            foreach (Process p in Process.GetProcessesByName(name))
            {
                RM_UNIQUE_PROCESS upid = new RM_UNIQUE_PROCESS();
                upid.dwProcessId = p.Id;
                System.Runtime.InteropServices.ComTypes.FILETIME pft1, pft2, pft3, pft4;
                // p.Handle throws for processes this user cannot open; such processes are skipped.
                try
                {
                    GetProcessTimes(p.Handle, out pft1, out pft2, out pft3, out pft4);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    continue;
                }
                upid.ProcessStartTime = pft1;
                list.Add(upid);
            }
            return list.ToArray();
        }

        void ReportPercentage(uint percent)
        {
        }


    }

    public static class StringArrayExtensions
    {
        /// <summary>
        /// Tests membership ignoring case by lowercasing both sides, so {"Setup.EXE"} contains
        /// "setup.exe". An empty array gives false.
        /// </summary>
        public static bool Exists(this string[] array, string value)
        {
            foreach (var ar in array)
            {
                if (ar.ToLower().Equals(value.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
