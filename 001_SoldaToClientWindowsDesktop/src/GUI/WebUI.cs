/*
 * Gets the login logo from the server's login page, caches it as logoImage.png under
 * MWDGlobals.SoldaToLogo, and returns it as a BitmapImage. Each read of LoginLogo prepares the
 * cache folder and fetches the login page HTML. It looks for the LogoImage img tag and writes
 * either that tag's embedded base64 PNG or a separately downloaded PNG to the cache file. It then
 * loads whatever file is there, with the built-in grey logo as the last fallback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Media.Imaging;
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings;
using SoldaTo.Client.Windows.Desktop.ElleVio.UI;
using SoldaTo.Client.Windows.Desktop.ElleVio.Web;
using AlviZa.LogServiceBLL;

namespace SoldaTo.Client.Windows.Desktop.GUI
{
    public class WebUI : BaseGUI, IGUIConfig
    {
        string _assemblyLocation;
        string _serverName;
        public WebUI(string serverName)
        {
            _assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            _serverName = serverName;
        }

        public BitmapImage LoginLogo
        {
            get
            {
                var wspath = MWDGlobals.SoldaToLogo;
                DirectoryInfo workingDirectory = null;
                if (!Directory.Exists(wspath))
                {
                    workingDirectory = Directory.CreateDirectory(wspath);
                }
                else
                {
                    workingDirectory = new DirectoryInfo(wspath);
                }

                // If the folder still does not exist after the attempt, the grey logo is returned
                // without any network request.
                if (workingDirectory.Exists == false)
                {
                    Log.LogException("Not enough access rights to create GUI folder (Logo download)");
                    return new BitmapImage(new Uri("Images\\soldato-corplogo-grey.png", UriKind.RelativeOrAbsolute));
                }

                _loginLogoFilePath = Path.Combine(wspath, "logoImage.png");

                HTML html = new HTML();
                // If the fetch fails, nothing is written, and a logo cached by an earlier read is
                // still loaded below.
                if (html.Fetch(string.Format("{0}/Account/Login", _serverName)))
                {
                    List<String> li = html.GetImages();
                    foreach (var item in li)
                    {
                        // Every matching tag writes to the same path, so when several tags match,
                        // the last one wins.
                        if (item.StartsWith("<img id=\"LogoImage\""))
                        {
                            // Example: for src="data:image/png;base64,<data>" the split gives the
                            // text before the marker and "<data>" followed by the rest of the tag.
                            // The substring up to the first quote is then <data>. A tag with no
                            // marker, or with the marker twice, takes the download branch instead.
                            // If no quote follows, IndexOf returns -1 and Substring throws;
                            // FromBase64String also throws on invalid data. Neither exception is
                            // caught here.
                            var logoStr = item.Split(new string[] { "png;base64," }, StringSplitOptions.None);
                            if (logoStr.Length == 2)
                            {
                                int pos = logoStr[1].IndexOf('"');
                                string newLogoStr = logoStr[1].Substring(0, pos);
                                byte[] imageBytes = Convert.FromBase64String(newLogoStr);
                                Image image;
                                using (MemoryStream ms = new MemoryStream(imageBytes))
                                {
                                    image = Image.FromStream(ms);
                                    // The image is saved while its stream is still open;
                                    // Image.FromStream generally needs the stream kept open for later
                                    // access.
                                    image.Save(_loginLogoFilePath, ImageFormat.Png);
                                }
                            }
                            else
                            {
                                try
                                {
                                    using (WebClient webClient = new WebClient())
                                    {
                                        webClient.DownloadFile(string.Format("{0}/images/soldato-corplogo.png", _serverName), _loginLogoFilePath);
                                    }
                                }
                                catch (WebException ex)
                                {
                                    Log.LogException(ex.Message);
                                }
                            }
                        }
                    }
                }

                if (File.Exists(_loginLogoFilePath))
                {
                    // OnLoad caching reads the file fully so it is not locked while the image is in use.
                    var logo = new BitmapImage();
                    logo.BeginInit();
                    logo.CacheOption = BitmapCacheOption.OnLoad;
                    logo.UriSource = new Uri(_loginLogoFilePath, UriKind.RelativeOrAbsolute);
                    logo.EndInit();
                    return logo;
                }

                return new BitmapImage(new Uri("Images\\soldato-corplogo-grey.png", UriKind.RelativeOrAbsolute));
            }
        }
    }
}
