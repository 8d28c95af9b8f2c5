/*
 * Acts as the script-callable bridge between a login web page and its owning LoginSSOEdge window.
 * Success callbacks store the session ID and username on the window and close it. The error
 * callback shows a message box, then closes the window. All callbacks share the window passed to
 * the constructor.
 */
using AlviZa.MwdSystemBLL;
using System.Runtime.InteropServices;
using System.Windows;

namespace SoldaTo.Client.Windows.Desktop.Windows
{
    /// <summary>
    /// AutoDual plus ComVisible exposes the public methods through COM so page script can call them
    /// by name.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class ObjectForScriptingEdgeHelper
    {
        private LoginSSOEdge window;
        public static readonly string DeviceApprovalMessage = "Approval Required\n\nThis computer must be approved by your SoldaTo administrator before it can be used with SoldaTo.\n\nPlease contact your administrator and provide this ID to have your computer enabled for access.\n\nDevice ID: ";
        public static readonly string LicensesExceededMessage = "The user license limit is exceeded, please contact your internal IT Department.";

        public ObjectForScriptingEdgeHelper(LoginSSOEdge wind)
        {
            window = wind;
        }

        public void ReturnLoginInfo(string sessionID, string username)
        {
            window.SessionID = sessionID;
            window.Username = username;
            window.Close();
        }

        /// <summary>
        /// Behaves exactly like ReturnLoginInfo; nothing Duo-specific happens here.
        /// </summary>
        public void SecureDuoRequiredLoginInfo(string sessionId, string username)
        {
            window.SessionID = sessionId;
            window.Username = username;
            window.Close();
        }

        public void ReturnErrorInfo(string message)
        {
            // Matching is a case-insensitive substring test, and the licence check is tried first,
            // so a message containing both markers shows the licence text.
            if (message.ToLower().Contains("licensesexceeded"))
            {
                MessageBox.Show(LicensesExceededMessage, "SoldaTo", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else if (message.ToLower().Contains("deviceapprovalrequired"))
            {
                MwdSystem ms = new MwdSystem();

                string deviceId = ms.GetDeviceId2();

                MessageBox.Show(string.Format(DeviceApprovalMessage + deviceId), "SoldaTo", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else
            {
                MessageBox.Show(message, "SoldaTo", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            // MessageBox.Show blocks until dismissed, so the window closes only after the user
            // acknowledges the error.
            window.Close();
        }

        public string GetClientVersion()
        {
            return window.ClientVersion;
        }
    }
}
