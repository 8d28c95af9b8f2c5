using SoldaTo.Client.Windows.Desktop.Views;
using SoldaTo.Client.Windows.Desktop.Windows;
using System;
using System.Linq;
using System.Windows;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn
{
    public static class LoginSSOWindowFactory
    {
        private static readonly Version minServerVersion = new Version("6.3.0.0");
        public static ILoginSSOWindow Create(string serverName, string serverVersion)
        {
            ILoginSSOWindow loginSSOInterface;
            // A malformed version string makes the Version constructor throw, so this can throw
            // instead of returning.
            Version compareServerVersion = string.IsNullOrEmpty(serverVersion) ? null : new Version(serverVersion);
            //Close the SSOWindow if is present
            Application.Current.Windows.OfType<LoginSSO>().LastOrDefault()?.Close();
            // Only the most recent window of each type is closed.
            Application.Current.Windows.OfType<LoginSSOEdge>().LastOrDefault()?.Close();
            if (compareServerVersion == null || compareServerVersion >= minServerVersion)
            { 
                loginSSOInterface = new LoginSSOEdge(serverName, serverVersion);
            }
            else 
            { 
                loginSSOInterface = new LoginSSO(serverName, serverVersion);
            }
            
            return loginSSOInterface;
        }
    }
}
