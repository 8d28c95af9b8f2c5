/*
 * Supplies the built-in grey corporate logo as the login image, with no file or network access.
 * Each read of LoginLogo builds a new BitmapImage from the relative Images path.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings;
using SoldaTo.Client.Windows.Desktop.ElleVio.UI;
using SoldaTo.Client.Windows.Desktop.ElleVio.Web;
using AlviZa.LogServiceBLL;

namespace SoldaTo.Client.Windows.Desktop.GUI
{
    public class DefaultUI : BaseGUI, IGUIConfig
    {
        public DefaultUI()
        {
            // nothing to do
        }

        public BitmapImage LoginLogo
         => new BitmapImage(new Uri("Images\\soldato-corplogo-grey.png", UriKind.RelativeOrAbsolute));

    }
}
