using System;
using System.Diagnostics;

namespace SoldaTo.Installer.Offline.BLL
{
    /// <summary>
    /// Unpacks the installer's zip packages with its zip tool SoldaTo.Compress.exe (copied from
    /// Files\ to the temp folder in step 1): <c>SoldaTo.Compress.exe x zip destination [temp]</c>.
    /// </summary>
    public class Zip
    {
        private readonly string _compressExePath;

        public Zip(string compressExePath)
        {
            _compressExePath = compressExePath;
        }

        public void Unzip(string zipFile, string destinationDirectory, string tempDirectory)
        {
            string arguments = string.Format("x \"{0}\" \"{1}\"", zipFile, destinationDirectory);
            if (!string.IsNullOrEmpty(tempDirectory))
            {
                arguments += string.Format(" \"{0}\"", tempDirectory);
            }
            Process process = new Process() { StartInfo = { FileName = _compressExePath, Arguments = arguments, UseShellExecute = false, CreateNoWindow = true } };
            process.Start();
            process.WaitForExit();
            Trace.TraceInformation("Unzip: {0} {1}, ExitCode: {2}", _compressExePath, arguments, process.ExitCode);
            if (process.ExitCode != 0)
            {
                throw new Exception(string.Format("Unzip of {0} failed, exit code {1}", zipFile, process.ExitCode));
            }
        }
    }
}
