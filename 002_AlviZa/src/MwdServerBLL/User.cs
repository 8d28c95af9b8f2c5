using System.Threading.Tasks;

namespace AlviZa.MwdServerBLL
{
    /// <summary>
    /// The signed-in user as the server answers a login, and the user calls (api/v1/user/...). A
    /// refused login is an answer too: no SessionId, the reason in ErrorMessage or PasswordMessage.
    /// </summary>
    public class User
    {
        public string SessionId { get; set; } = string.Empty;
        public bool SecureDuoRequired { get; set; }
        public string sAMAccountName { get; set; } = string.Empty;
        public string FQDN { get; set; } = string.Empty;
        public string PasswordMessage { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;

        public void SetSessionId(string sessionId)
        {
            SessionId = sessionId;
        }

        /// <summary>
        /// Login with the Windows credentials of the current user.
        /// </summary>
        public static Task<User> Login(string server, string clientVersion)
        {
            return MwdApi.GetAsync<User>(server, "user", "Login", MwdApi.Query("clientVersion", clientVersion));
        }

        public static Task<User> Login2(string username, string password, string clientVersion, string server, string deviceId, string deviceId2, bool includeOneDriveSharePointShares)
        {
            return MwdApi.GetAsync<User>(server, "user", "Login2", MwdApi.Query("username", username, "password", password, "clientVersion", clientVersion,
                "deviceId", deviceId, "deviceId2", deviceId2, "includeOneDriveSharePointShares", includeOneDriveSharePointShares));
        }

        /// <summary>
        /// The user of a session made elsewhere (sign-in page, Duo prompt).
        /// </summary>
        public static Task<User> GetUser(string sessionId, string username, string server)
        {
            return MwdApi.GetAsync<User>(server, "user", "GetUser", MwdApi.Query("sessionId", sessionId, "username", username));
        }

        /// <summary>
        /// A session for an Office file opened in the browser: the session id, empty when refused.
        /// </summary>
        public static string LoginForOfficeFile(string username, string password, string server)
        {
            return MwdApi.Get<string>(server, "user", "LoginForOfficeFile", MwdApi.Query("username", username, "password", password));
        }

        public static Task<bool> LogOff(string sessionId, string server)
        {
            return MwdApi.GetAsync<bool>(server, "user", "logoff", MwdApi.Query("sessionId", sessionId));
        }
    }
}
