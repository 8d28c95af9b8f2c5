/*
 * Runs the legacy Duo two-factor check directly against Duo through DuoServerLegacy, using the
 * keys and host in TwoFactorAuthSettings and the machine's external IP. Run returns true at once
 * when two-factor is disabled. Otherwise it checks the service and pre-authenticates the account,
 * and it passes only on an Allow result or when the modal DuoWindow reports success. Deny, Enroll
 * and error outcomes show a message box and return false. TxId is filled only when DuoWindow runs.
 */
using System;
using System.Diagnostics;
using System.Windows;

using AlviZa.LogServiceBLL;
using AlviZa.MwdServerBLL;


namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks
{
    public class TwoFactorLegacy : ITwoFactor
    {
        private TwoFactorAuthSettings _twoFactorAuthSettings;
        private string _sAMAccountName;
        /// <summary>
        /// Stays empty unless Run reaches the device window, and then holds that window's
        /// transaction id.
        /// </summary>
        public string TxId { get => _txId; }
        private string _txId = string.Empty;

        public TwoFactorLegacy(TwoFactorAuthSettings twoFactorAuthSettings, string sAMAccountName)
        {
            _twoFactorAuthSettings = twoFactorAuthSettings;
            _sAMAccountName = sAMAccountName;
            _txId = string.Empty;
        }

        /// <summary>
        /// Run Duo process.
        /// </summary>
        /// <returns>True if two factor authentication is passed.</returns>
        public bool Run()
        {
            // Starts true so a disabled setup passes, and is set to false as soon as two-factor is
            // enabled.
            bool twoFactorPassed = true;
            Log.LogInformation(String.Format("TwoFactorAuthenticationSettings Enabled: {0} twoFactorPassed: {1}", _twoFactorAuthSettings.Enabled, twoFactorPassed));

            if (_twoFactorAuthSettings.Enabled)
            {
                twoFactorPassed = false;
                // The external IP is requested before the keys are examined, so it is fetched even
                // when the check below is skipped.
                string externalIp = MwdServer.GetExternalIp();
                Log.LogInformation("IKey: " + _twoFactorAuthSettings.IKey + ", Host: " + _twoFactorAuthSettings.Host + ", Ip: " + externalIp);
                DuoServerLegacy duoServer = new DuoServerLegacy(_twoFactorAuthSettings.IKey, _twoFactorAuthSettings.SKey, _twoFactorAuthSettings.Host, externalIp);
                Log.LogInformation("DuoServer object created");
                DuoCheckResponse duoCheckResponse = null;
                // When AKey, IKey and SKey are all empty, the service is not contacted and a new
                // DuoCheckResponse is used as it is. Its default Valid value then decides the next
                // branch.
                if (string.IsNullOrEmpty(_twoFactorAuthSettings.AKey) && string.IsNullOrEmpty(_twoFactorAuthSettings.IKey) && string.IsNullOrEmpty(_twoFactorAuthSettings.SKey))
                {
                    Log.LogInformation("Create new duoCheckResponse object");
                    duoCheckResponse = new DuoCheckResponse();
                }
                else
                {
                    Log.LogInformation("Get duoCheckResponse");
                    duoCheckResponse = duoServer.Check();
                }

                Log.LogInformation("DuoCheckResponse.Valid: " + duoCheckResponse.Valid);
                if (duoCheckResponse.Valid)
                {
                    Log.LogInformation("Get duoPreAuthResponse");
                    DuoPreAuthResponse duoPreAuthResponse = duoServer.PreAuth(_sAMAccountName);
                    if (duoPreAuthResponse.Valid)
                    {
                        Log.LogInformation("DuoPreAuthResponse.Valid: " + duoPreAuthResponse.Valid);
                        Log.LogInformation("DuoPreAuthResponse.Response.Result: " + duoPreAuthResponse.response.result);

                        // Allow passes without a prompt. Deny and Enroll only inform the user and
                        // leave the result false. Any other result goes to the device window.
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
                            // Opening the enrollment page does not complete the login, so Run
                            // still returns false.
                            if (answer == MessageBoxResult.OK)
                            {
                                Log.LogInformation("Enroll portal url: " + duoPreAuthResponse.response.enroll_portal_url);
                                Process.Start(duoPreAuthResponse.response.enroll_portal_url);
                            }
                        }
                        else
                        {
                            Log.LogInformation("Needs authentication");
                            Log.LogInformation("Create new window using DuoPreAuthResponse.response.devices, DuoServer, sAMAccountName: " + _sAMAccountName);
                            DuoWindow duoWindow = new DuoWindow(duoPreAuthResponse.response.devices, duoServer, _sAMAccountName);
                            // ShowDialog blocks until the window closes, so TxID and Authenticated
                            // are read only after the user has finished there.
                            duoWindow.ShowDialog();
                            _txId = duoWindow.TxID;
                            twoFactorPassed = duoWindow.Authenticated;
                            Log.LogInformation("Main Window, TwoFactorPassed: " + duoWindow.Authenticated);
                        }
                    }
                    else
                    {
                        // The message box is shown even when the status message is empty. This
                        // branch also handles a missing response.
                        if (string.IsNullOrEmpty(duoPreAuthResponse.response?.status_msg)) Log.LogInformation("duoPreAuthResponse.response.status_msg is null or empty");
                        MessageBox.Show(string.Format("Message: {0}", duoPreAuthResponse.response?.status_msg), "Duo Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    // A failed check with neither a code nor a message is reported as a connection
                    // failure. Otherwise Duo's code and message are shown.
                    if (string.IsNullOrEmpty(duoCheckResponse.code) && string.IsNullOrEmpty(duoCheckResponse.message))
                        MessageBox.Show("Could not connect to server API", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    else
                        MessageBox.Show(string.Format("Code: {0}; Message: {1}", duoCheckResponse.code, duoCheckResponse.message), "Duo Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            // False on every path except disabled two-factor, an Allow result, or a window that
            // reports authentication.
            return twoFactorPassed;
        }
    }
}
