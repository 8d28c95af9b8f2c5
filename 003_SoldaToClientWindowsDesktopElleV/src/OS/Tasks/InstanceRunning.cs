/*
 * Finds and stops processes, matched either by a substring of the process name or by the
 * GuidAttribute of the assembly in their main module file. Name-based closing kills processes,
 * while GUID-based closing broadcasts a registered window message and waits for the match to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.OS.Tasks
{
    public class InstanceRunning
    {
        /// <summary>
        /// Returns true on the first process whose name contains any of the given strings, compared
        /// ordinally and case-sensitively; an empty string matches every process.
        /// </summary>
        public bool IsProcessesRunning(string[] processNames)
        {
            Process[] p = Process.GetProcesses();

            foreach (Process t in p)
            {
                foreach (string processToLook in processNames)
                {
                    if (t.ProcessName.Contains(processToLook))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool IsProcessRunning(string GUID)
        {
            Process[] p = Process.GetProcesses();

            foreach (Process t in p)
            {
                try
                {
                    // Reads the main module file and loads it as an assembly only to read its
                    // GuidAttribute; native executables, denied access and load errors throw, and
                    // that process is skipped.
                    var asmguid = GetAssemblyGuid(Assembly.Load(File.ReadAllBytes(t.MainModule.FileName)));

                    if (asmguid == GUID)
                        return true;
                }
                catch { continue; }
            }
            return false;
        }
        
        /// <summary>
        /// Kills each name match in turn and stops as soon as one exits within the wait; the result
        /// is the outcome of the last wait, or true when nothing matched.
        /// </summary>
        public bool CloseRunningProcesses(string[] processNames, int milisecondsToWait)
        {
            bool processClosed = true;

            Process[] p = Process.GetProcesses();

            foreach (Process t in p)
            {
                bool breakOut = false;

                foreach (string processToLook in processNames)
                {
                    if (t.ProcessName.Contains(processToLook))
                    {
                        t.Kill();

                        // processClosed keeps this wait's result; after a timeout the scan moves
                        // on to other matches.
                        if (processClosed = t.WaitForExit(milisecondsToWait))
                        {
                            breakOut = true; break;
                        }
                    }
                }
                if (breakOut)
                    break;
            }
            return processClosed;
        }

        public bool CloseRunningProcess(string GUID, int millisecondsToWait)
        {
            bool processClosed = true;

            Process[] p = Process.GetProcesses();

            foreach (Process t in p)
            {
                try
                {
                    var asmguid = GetAssemblyGuid(Assembly.Load(File.ReadAllBytes(t.MainModule.FileName)));

                    if (asmguid == GUID)
                    {
                        var wmToSend = WindowsAPI.Windows.RegisterWindowMessage("Local\\{02639d71-0935-35e8-9d1b-9dd1a2a34627}{MappedDrive.Client.Windows.Desktop}\\ShutDown");
                        uint HWND_BROADCAST = 0xffff;

                        // PostMessage returns at once; the wait below decides the result, and a
                        // timeout continues the scan.
                        WindowsAPI.Windows.PostMessage((IntPtr)HWND_BROADCAST, wmToSend, (IntPtr)0, (IntPtr)0);

                        if (processClosed = t.WaitForExit(millisecondsToWait))
                            break;
                    }
                }
                catch { continue; }
            }
            return processClosed;
        }

        /// <summary>
        /// Returns null when the assembly has no GuidAttribute, so it never equals a non-null GUID
        /// argument.
        /// </summary>
        static string GetAssemblyGuid(Assembly assembly)
        {
            var guidAttrs = assembly.GetCustomAttributes(typeof(GuidAttribute), false);
            if (guidAttrs.Length < 1)
                return null;
            return ((GuidAttribute)guidAttrs.GetValue(0)).Value.ToString();
        }
    }
}
