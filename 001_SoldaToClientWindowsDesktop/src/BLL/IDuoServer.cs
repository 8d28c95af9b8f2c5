namespace SoldaTo.Client.Windows.Desktop.BLL
{
    /// <summary>
    /// The Duo calls DuoWindow makes: start an authentication with a factor (DuoAuthFactorType)
    /// on a device, then poll its status by transaction id.
    /// </summary>
    public interface IDuoServer
    {
        DuoAuthResponse Auth(bool async, string username, string factor, string device, string passcode);
        DuoAuthStatusResponse AuthStatus(string txid);
    }
}
