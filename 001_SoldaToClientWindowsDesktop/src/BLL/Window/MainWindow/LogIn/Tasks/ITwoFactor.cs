namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks
{
    /// <summary>
    /// A second sign-in factor: Run asks the user and returns true when the factor was given.
    /// </summary>
    public interface ITwoFactor
    {
        string TxId { get; }
        bool Run();
    }
}
