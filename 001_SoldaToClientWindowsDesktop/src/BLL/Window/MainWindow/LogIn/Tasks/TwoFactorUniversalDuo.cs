using AlviZa.LogServiceBLL;
using AlviZa.MwdServerBLL;
using SoldaTo.Client.Windows.Desktop.Models;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using System;
using System.Windows;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks
{
    /// <summary>
    /// Implements ITwoFactor by opening a Duo login window for one username and treating a returned
    /// session id as proof of success.
    /// </summary>
    public class TwoFactorUniversalDuo : ITwoFactor
    {
        private MwdServer _mwdServer = null;
        private string _username;

        private string _txId = string.Empty;
        public string TxId { get => _txId; }

        /// <summary>
        /// Empty until Run completes; afterwards it holds whatever session id the login window
        /// reported, possibly null.
        /// </summary>
        private string _sessionId = string.Empty;
        public string SessionId { get => _sessionId; }

        public TwoFactorUniversalDuo(MwdServer mwdServer, string username)
        {
            _mwdServer = mwdServer;
            _username = username;
        }
        
        public bool Run() 
        {
            Log.LogInformation("Needs authentication");
            Log.LogInformation("Create new window using DuoPreAuthResponse.response.devices, DuoServer, sAMAccountName: " + _username);
            
            // Points the window at the server's DuoRequest endpoint, with the configured server
            // URL as base and the username in the query.
            string url = Properties.Settings.Default.ServerURL + "/Account/DuoRequest?ct=Mapper&username=" + _username;
            var window = Windows.LoginUniversalDuo.Create(url);

            if (window != null)
            {
                // The session id is read only after Authenticate returns.
                window.Authenticate();
            }
            // No window gives no session id, so the check fails.
            _sessionId = window?.SessionID;

            // A null or empty session id, for example "", gives false.
            bool success = String.IsNullOrEmpty(_sessionId) ? false : true;
            return success;
        }
    }
    
}
