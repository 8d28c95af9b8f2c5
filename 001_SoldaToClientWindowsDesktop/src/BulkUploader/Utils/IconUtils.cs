using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SoldaTo.Client.Windows.Desktop.Utils
{
    public static class IconUtils
    {
        /// <summary>The icon Windows shows for the file; null when it has none.</summary>
        public static ImageSource ExtractIconFromFile(string filePath)
        {
            using (var icon = Icon.ExtractAssociatedIcon(filePath))
            {
                return icon == null ? null : Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
        }
    }
}
