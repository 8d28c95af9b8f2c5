// Stand-in for the SoldaTo file server (not the real product): api/v1/user/* (sign-in, sessions).
using System;
using System.Linq;

namespace SoldaTo.Stubs.Server
{
    public class UserRoutes
    {
        private readonly ServerState _state;

        public UserRoutes(ServerState state)
        {
            _state = state;
        }

        /// <summary>Password login (username, password), or without a user name the Windows login,
        /// which the stand-in maps to the WindowsLoginUser setting.</summary>
        public object Login(Call c)
        {
            if (c["username"] == null)
            {
                string name = _state.Settings.WindowsLoginUser;
                var account = _state.Settings.Users.FirstOrDefault(u => name.Length > 0 && string.Equals(u.UserName, name, StringComparison.OrdinalIgnoreCase));
                return account == null ? Refused(name, "Unable to login to web service: Windows login is not enabled.") : NewSession(account);
            }
            return Login2(c);
        }

        /// <summary>Login2(username, password, clientVersion, deviceId, deviceId2, includeOneDriveSharePointShares).</summary>
        public object Login2(Call c)
        {
            string name = c.Text("username");
            var account = _state.Settings.Users.FirstOrDefault(u =>
                string.Equals(u.UserName, name, StringComparison.OrdinalIgnoreCase) && u.Password == c.Text("password"));
            return account == null ? Refused(name, "Unable to login to web service: the user name or password is incorrect.") : NewSession(account);
        }

        /// <summary>The user of a session (a session made by the sign-in page).</summary>
        public object GetUser(Call c)
        {
            var account = c.Caller();
            return Answer(account, c.SessionId);
        }

        public object LogOff(Call c)
        {
            if (!_state.Server.Sessions.TryRemove(c.Text("sessionId"), out _))
            {
                throw new ServerError(FileServer.SessionExpired);
            }
            foreach (var held in _state.Locks.Where(l => l.Value.SessionId == c.Text("sessionId")).ToList())
            {
                _state.Locks.TryRemove(held.Key, out _);
            }
            return true;
        }

        /// <summary>A session for an Office file opened in the browser: the session id, "" when refused.</summary>
        public object LoginForOfficeFile(Call c)
        {
            var user = (UserAnswer)Login2(c);
            return user.SessionId;
        }

        private object NewSession(UserAccount account)
        {
            string sessionId = Guid.NewGuid().ToString("N");
            _state.Server.Sessions[sessionId] = account;
            return Answer(account, sessionId);
        }

        private UserAnswer Answer(UserAccount account, string sessionId)
        {
            return new UserAnswer { SessionId = sessionId, sAMAccountName = account.UserName, FQDN = account.Fqdn,
                SecureDuoRequired = _state.Settings.TwoFactorAuthSettings.Enabled };
        }

        private static UserAnswer Refused(string name, string error)
        {
            return new UserAnswer { sAMAccountName = name, ErrorMessage = error };
        }
    }

    /// <summary>The user answer of a sign-in.</summary>
    public class UserAnswer
    {
        public string SessionId { get; set; } = "";
        public string sAMAccountName { get; set; } = "";
        public string FQDN { get; set; } = "";
        public string PasswordMessage { get; set; } = "";
        public string ErrorMessage { get; set; } = "";
        public bool SecureDuoRequired { get; set; }
    }
}
