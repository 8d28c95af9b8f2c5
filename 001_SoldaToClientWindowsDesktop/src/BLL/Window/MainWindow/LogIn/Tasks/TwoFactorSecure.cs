/*
 * Runs the Duo two-factor flow through the MWD server instead of contacting Duo directly. Check
 * and PreAuth go through MwdServer, using the username, the external IP and the Duo session id.
 * There is no enabled setting: Run starts at false, always contacts the server, and passes only on
 * Allow or when the modal DuoWindow authenticates. The device window gets a DuoServerSecure built
 * from the same server, session id and IP, and its transaction id becomes TxId.
 */
using System.Windows;
using AlviZa.LogServiceBLL;


namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks
{
    public class TwoFactorSecure : ITwoFactor
    {
        private MwdServer _mwdServer;
        private string _username, _duoSessionId;
        public string TxId { get => _txId; }
        /// <summary>
        /// Stays empty until the device window path runs.
        /// </summary>
        private string _txId = string.Empty;

        public TwoFactorSecure(MwdServer mwdServer, string username, string duoSessionId)
        {
            _mwdServer = mwdServer;
            _username = username;
            _duoSessionId = duoSessionId;
        }

        /// <summary>
        /// Run Duo process.
        /// </summary>
        /// <returns>True if two factor authentication is passed.</returns>
        public bool Run()
        {
            bool twoFactorPassed = false;
            // Fetched once and reused for PreAuth and for the DuoServerSecure handed to the device
            // window, so both use the same address.
            string externalIp = MwdServer.GetExternalIp();

            Log.LogInformation("Get duoCheckResponse");
            DuoCheckResponse duoCheckResponse = _mwdServer.Check();

            Log.LogInformation("DuoCheckResponse.Valid: " + duoCheckResponse.Valid);
            if (duoCheckResponse.Valid)
            {
                Log.LogInformation("Get duoPreAuthResponse");
                DuoPreAuthResponse duoPreAuthResponse = _mwdServer.PreAuth(_username, externalIp, _duoSessionId);

                if (duoPreAuthResponse.Valid)
                {
                    Log.LogInformation("DuoPreAuthResponse.Valid: " + duoPreAuthResponse.Valid);
                    Log.LogInformation("DuoPreAuthResponse.Response.Result: " + duoPreAuthResponse.response.result);

                    // Allow passes without prompting. Deny and Enroll show a message and keep the
                    // result false. Any other result opens the device window.
                    if (duoPreAuthResponse.response.result == DuoPreAuthResultType.Allow)
                    {
                        Log.LogInformation("DuoPreAuthResult: Allow");
                        twoFactorPassed = true;
                    }
                    else if (duoPreAuthResponse.response.result == DuoPreAuthResultType.Deny)
                    {
                        Log.LogInformation("DuoPreAuthResult: Deny");
                        MessageBox.Show(string.Format("Message: {0}", duoPreAuthResponse.response.status_msg), "Duo Deny Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else if (duoPreAuthResponse.response.result == DuoPreAuthResultType.Enroll)
                    {
                        Log.LogInformation("DuoPreAuthResult: Enroll");
                        MessageBoxResult answer = MessageBox.Show(string.Format("Message: {0}.\r\n\r\nClick OK to enroll.", duoPreAuthResponse.response.status_msg), "Duo Enroll Info", MessageBoxButton.OKCancel, MessageBoxImage.Information);
                        // Opening the enrollment page leaves the result false, so Run still
                        // returns false.
                        if (answer == MessageBoxResult.OK)
                        {
                            Log.LogInformation("Enroll portal url: " + duoPreAuthResponse.response.enroll_portal_url);
                            System.Diagnostics.Process.Start(duoPreAuthResponse.response.enroll_portal_url);
                        }
                    }
                    else
                    {
                        Log.LogInformation("Needs authentication");
                        Log.LogInformation("Create new window using DuoPreAuthResponse.response.devices, DuoServer, sAMAccountName: " + _username);
                        DuoWindow duoWindow = new DuoWindow(duoPreAuthResponse.response.devices, new DuoServerSecure(_mwdServer, _duoSessionId, externalIp), _username);
                        // ShowDialog blocks until the user closes the window, and only then are
                        // TxID and Authenticated read.
                        duoWindow.ShowDialog();
                        _txId = duoWindow.TxID;
                        twoFactorPassed = duoWindow.Authenticated;
                        Log.LogInformation("Main Window, TwoFactorPassed: " + duoWindow.Authenticated);
                    }
                }
                else
                {
                    // An invalid pre-auth with no status message is only logged, with no dialog,
                    // so Run returns false without showing a message.
                    if (string.IsNullOrEmpty(duoPreAuthResponse.response?.status_msg))
                        Log.LogInformation("duoPreAuthResponse.response.status_msg is null or empty");
                    else
                        MessageBox.Show(string.Format("Message: {0}", duoPreAuthResponse.response.status_msg), "Duo Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                // A failed check with neither a code nor a message is reported as a connection
                // failure. Otherwise the server's code and message are shown.
                if (string.IsNullOrEmpty(duoCheckResponse.code) && string.IsNullOrEmpty(duoCheckResponse.message))
                    MessageBox.Show("Could not connect to server API", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                else
                    MessageBox.Show(string.Format("Code: {0}; Message: {1}", duoCheckResponse.code, duoCheckResponse.message), "Duo Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // True only on an Allow result or when the device window reports authentication.
            return twoFactorPassed;
        }
    }
}
