/*
 * Holds a registration tool and a library path. It runs the tool with an install (-i) or uninstall
 * (-u) switch followed by the quoted library path, and waits for the tool to exit.
 */
using System.Diagnostics;
using System.IO;

namespace NamespaceExtensionInstaller
{
    public class EZNamespaceExtensionInstaller
    {
        string _registerExe = string.Empty;
        string _libraryPath = string.Empty;
        private EZNamespaceExtensionInstaller(string registerExe, string libraryPath)
        {
            _registerExe = registerExe;
            _libraryPath = libraryPath;
        }

        internal static EZNamespaceExtensionInstaller Create(string registerExe, string libraryPath)
        {
            return new EZNamespaceExtensionInstaller(registerExe, libraryPath);
        }

        internal void Register()
        {
            this.Execute("-i");
        }

        internal void Unregister()
        {
            this.Execute("-u");
        }


        private void Execute(string command)
        {
            // If either the tool or the library is missing, the call does nothing and reports
            // nothing, so a caller cannot tell a skipped run from a finished one.
            if (!File.Exists(_registerExe) || !File.Exists(_libraryPath))
            {
                return;
            }

            using (var p = new Process())
            {
                // Register builds arguments of the form -i "<library path>". The quotes keep a
                // path that contains spaces as one argument.
                p.ExecuteCommand(_registerExe, command + " \"" + _libraryPath + "\"");
            }
        }
    }
}
