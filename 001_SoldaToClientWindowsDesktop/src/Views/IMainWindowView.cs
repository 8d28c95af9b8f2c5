namespace SoldaTo.Client.Windows.Desktop.Views
{
    /// <summary>
    /// The main window as the login task sees it (LogInTask keeps it and uses no member).
    /// </summary>
    public interface IMainWindowView
    {
    }
}
