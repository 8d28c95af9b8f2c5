using System.Windows.Media.Imaging;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.UI {
    /// <summary>
    /// Look of the login window.
    /// </summary>
    public interface IGUIConfig {
        BitmapImage LoginLogo { get; }
    }
}
