namespace SoldaTo.Client.Windows.Desktop.Views
{
    /// <summary>
    /// A single sign-on window as LogInUserTask drives it: Login shows it modally; afterwards
    /// Username is empty when the sign-in was cancelled, and SessionID is empty when a second
    /// factor is still needed.
    /// </summary>
    public interface ILoginSSOWindow
    {
        string Username { get; }
        string SessionID { get; }
        void Login();
    }
}
