/*
 * Supplies the login logo from a locally cached PNG, such as the one WebUI saves, or the built-in
 * grey logo when none is usable. The LoginLogo getter first makes sure the folder under
 * MWDGlobals.SoldaToLogo exists. It then loads logoImage.png from that folder. It never downloads
 * anything itself.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings;
using SoldaTo.Client.Windows.Desktop.ElleVio.UI;
using SoldaTo.Client.Windows.Desktop.ElleVio.Web;
using AlviZa.LogServiceBLL;

namespace SoldaTo.Client.Windows.Desktop.GUI
{
    public class CustomUI : BaseGUI, IGUIConfig
    {
        string _assemblyLocation;

        public CustomUI()
        {
            _assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public BitmapImage LoginLogo
        {
            get
            {
                BitmapImage loginLogo = null;

                try
                {
                    var wspath = MWDGlobals.SoldaToLogo;
                    if (!Directory.Exists(wspath))
                    {
                        Directory.CreateDirectory(wspath);
                    }

                    // The path is kept in _loginLogoFilePath, not in a local, so it stays on the
                    // object after this read.
                    _loginLogoFilePath = Path.Combine(MWDGlobals.SoldaToLogo, "logoImage.png");

                    if (File.Exists(_loginLogoFilePath))
                    {
                        // A zero-length file is skipped and leads to the fallback logo below. It
                        // is logged only when detailed logging is on.
                        if ((new FileInfo(_loginLogoFilePath)?.Length ?? 0) > 0)
                        {
                            try
                            {
                                loginLogo = new BitmapImage();
                                loginLogo.BeginInit();
                                // With OnLoad, EndInit decodes the whole file. A corrupt image
                                // therefore throws here and is caught, and the file is not held
                                // open afterwards.
                                loginLogo.CacheOption = BitmapCacheOption.OnLoad;
                                loginLogo.UriSource = new Uri(_loginLogoFilePath, UriKind.RelativeOrAbsolute);
                                loginLogo.EndInit();
                            }
                            catch (Exception ex)
                            {
                                loginLogo = null;
                                Log.LogException(ex);
                            }
                        }
                        else if (Log.IsDetailed())
                        {
                            Log.LogInformation("LoginLogo, FileName: " + _loginLogoFilePath + ", FileSize: 0");
                        }
                    }

                    if (loginLogo == null)
                    {
                        loginLogo = new BitmapImage(new Uri("Images\\soldato-corplogo-grey.png", UriKind.RelativeOrAbsolute));
                    }
                }
                catch (Exception ex)
                {
                    // If the folder check or creation throws, control reaches this catch before
                    // any fallback is assigned, so the getter returns null.
                    Log.LogException(ex);
                }

                return loginLogo;
            }
        }
    }
}
