namespace SoldaTo.Client.Windows.Desktop.ElleVio.UI {
    /// <summary>
    /// Base of the login window looks.
    /// </summary>
    public abstract class BaseGUI {
        protected string _loginLogoFilePath;
    }
}
