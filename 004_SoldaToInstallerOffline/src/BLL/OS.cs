using System;

namespace SoldaTo.Installer.Offline.BLL
{
    public class OS
    {
        public bool Is64Bit => Environment.Is64BitOperatingSystem;

        /// <summary>
        /// Program Files (x86) on 64-bit Windows; on 32-bit Windows, where that variable is not
        /// set, the one Program Files folder.
        /// </summary>
        public string PathProgramFilesx86()
        {
            return Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? Environment.GetEnvironmentVariable("ProgramFiles");
        }
    }
}
