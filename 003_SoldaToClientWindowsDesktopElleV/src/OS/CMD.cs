using System.Diagnostics;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.OS {
    /// <summary>
    /// Runs a command through the command interpreter.
    /// </summary>
    public static class CMD {
        /// <summary>
        /// Runs "cmd.exe /c command" and returns its standard output, trimmed. Standard error (for
        /// example assoc's "not found") is not part of it.
        /// </summary>
        public static string Run(string command) {
            ProcessStartInfo startInfo = new ProcessStartInfo("cmd.exe", "/c " + command) {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(startInfo)) {
                process.ErrorDataReceived += (sender, e) => { };
                process.BeginErrorReadLine();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }
    }
}
