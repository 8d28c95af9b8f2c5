namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks
{
    /// <summary>
    /// A second sign-in factor (LogInUserTask uses the classes themselves and no member of this).
    /// </summary>
    public interface ITwoFactor
    {
    }
}
