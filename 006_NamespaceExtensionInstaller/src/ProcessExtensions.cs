/*
 * Sets up the given Process in place to run an executable without the shell or a window, with
 * standard output redirected. It starts the process and blocks until it exits.
 */
using System.Diagnostics;

namespace NamespaceExtensionInstaller
{
    public static class ProcessExtensions
    {
        public static void ExecuteCommand(this Process process, string filePath, string arguments)
        {
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.FileName = filePath;
            process.Start();
            process.WaitForExit();
        }
    }
}
