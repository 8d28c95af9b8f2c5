using System;
using System.Security.Cryptography;
using System.Text;

namespace SoldaTo.Client.Windows.Desktop.BLL
{
    /// <summary>
    /// Protects the saved password for the current Windows user (DPAPI) and stores it as Base64
    /// text in the user settings.
    /// </summary>
    public class DataProtection
    {
        public string Protect(string plainText)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        public string Unprotect(string protectedText)
        {
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
    }
}
