using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Text;

namespace AlviZa.MwdSystemBLL
{
    /// <summary>
    /// Identifiers of this computer that the server uses to approve devices. Both are stable for a
    /// machine: the first is derived from its name, the second from the Windows machine GUID
    /// (the name again where there is none).
    /// </summary>
    public class MwdSystem
    {
        public string GetDeviceId()
        {
            return Hash(Environment.MachineName);
        }

        public string GetDeviceId2()
        {
            string machineGuid = null;
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                machineGuid = key?.GetValue("MachineGuid") as string;
            }
            return Hash((machineGuid ?? Environment.MachineName) + "|2");
        }

        private static string Hash(string text)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToUpperInvariant()));
                return BitConverter.ToString(hash, 0, 16).Replace("-", string.Empty);
            }
        }
    }
}
