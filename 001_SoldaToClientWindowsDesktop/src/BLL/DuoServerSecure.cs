/*
 * Implements the same IDuoServer calls by forwarding each one to an MwdServer. The session id
 * fixed at construction is added to Auth, AuthStatus and PreAuth, and the client IP address goes
 * only to PreAuth. No keys are held here.
 */
using AlviZa.LogServiceBLL;
using SoldaTo.Client.Windows.Desktop.BLL.UserWorkDriveApi;

namespace SoldaTo.Client.Windows.Desktop.BLL
{
    public class DuoServerSecure : IDuoServer
    {
        private string _duoSessionId;
        private string _ipAddress;
        private MwdServer _mwdServer;

        public DuoServerSecure(MwdServer mwdServer, string duoSessionId, string ipAddress)
        {
            _mwdServer = mwdServer;
            _duoSessionId = duoSessionId;
            _ipAddress = ipAddress;
        }

        public DuoAuthResponse Auth(bool async, string username, string factor, string device, string passcode)
        {
            // The async flag is sent as bool.ToString(), so true becomes "True" rather than the
            // "1" that DuoServerLegacy sends.
            return _mwdServer.Auth(async.ToString(), username, factor, device, passcode, _duoSessionId);
        }

        public DuoAuthStatusResponse AuthStatus(string txid)
        {
            return _mwdServer.AuthStatus(txid, _duoSessionId);
        }

        public DuoCheckResponse Check()
        {
            // Check is forwarded without the session id.
            return _mwdServer.Check();
        }

        public DuoPreAuthResponse PreAuth(string username)
        {
            return _mwdServer.PreAuth(username, _ipAddress, _duoSessionId);
        }
    }
}
