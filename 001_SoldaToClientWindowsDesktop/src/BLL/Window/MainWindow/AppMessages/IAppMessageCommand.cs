namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.AppMessages
{
    /// <summary>
    /// A job asked of the client from outside its window: by a second instance started from an
    /// Explorer command or a file association, or by Explorer's namespace extension.
    /// </summary>
    public interface IAppMessageCommand
    {
        void Execute();
    }
}
