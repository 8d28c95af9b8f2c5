/*
 * Fetches the server's logo, caches it as logoImage.png in the logo folder and loads it as a
 * frozen BitmapImage. When the server is initialized, the logo bytes are fetched and written over
 * the cached file. Whatever file is then on disk is loaded, so a logo cached on an earlier run is
 * still shown when the fetch is skipped or returns nothing. The image is returned as an already
 * completed Task.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using AlviZa;
using AlviZa.LogServiceBLL;
using AlviZa.MwdServerBLL;
using AlviZa.MwdSystemBLL;
using System;
using System.IO;
using File = System.IO.File; // not AlviZa.MwdServerBLL.File
using System.Net.Cache;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Media.Imaging;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks
{
    public class PullLogoTask : BaseTask<Task<BitmapImage>>
    {
        private string _serverName { get; }
        private MwdServer _mwdServer { get; }

        public PullLogoTask(string serverName, MwdServer mwdServer)
        {
            _serverName = serverName;
            _mwdServer = mwdServer;
        }

        public override Task<BitmapImage> Run()
        {
            try
            {
                string tempFolderPath = MWDGlobals.SoldaToLogo;
                // The folder must exist before WriteAllBytes, which does not create directories.
                if (!Directory.Exists(tempFolderPath))
                {
                    Directory.CreateDirectory(tempFolderPath);
                }

                string logoFilePath = Path.Combine(tempFolderPath, "logoImage.png");
                BitmapImage image = null;

                // A null server or a null Initialized compares as not true, so the fetch is
                // skipped and only the cached file is used.
                if (_mwdServer?.Initialized?.Success == true)
                {
                    // Both branches fetch and write the same way. The empty-string test
                    // short-circuits, so an empty version goes to the else branch instead of
                    // failing to parse.
                    if (!string.IsNullOrEmpty(_mwdServer.ServerVersion) && new Version(_mwdServer.ServerVersion) > new Version("6.0.0.40"))
                    {
                        var logoData = _mwdServer.GetServerLogo();
                        if (logoData != null)
                        {
                            File.WriteAllBytes(logoFilePath, logoData);
                            image = GetImage(logoFilePath);
                        }                        
                    }
                    else
                    {   
                        var logoData = _mwdServer?.GetServerLogo();
                        if (logoData != null)
                        {                         
                            File.WriteAllBytes(logoFilePath, logoData);
                            image = GetImage(logoFilePath);
                        }
                    }
                }

                // The file is loaded again here even if it was just loaded. If this load fails,
                // the failure is logged and image keeps any earlier value.
                if (File.Exists(logoFilePath))
                {
                    try
                    {
                        image = GetImage(logoFilePath);
                    }
                    catch (Exception ex)
                    {
                        Log.LogException("Pull Logo Task Error: ");
                        Log.LogException(ex, "");
                    }
                }

                return Task.FromResult(image);
            }
            catch (Exception ex)
            {
                Log.LogException("Pull Logo Task, Error: ");
                Log.LogException(ex, "");
                // On an outer error the method returns null itself, not a Task holding null.
                return null;
            }
        }        

        /// <summary>
        /// OnLoad reads the whole file during EndInit, so the file is not kept open and can be
        /// overwritten on the next run. IgnoreImageCache and BypassCache make WPF read the file
        /// again instead of reusing an image cached for the same path. The first CacheOption value
        /// is replaced by OnLoad. Freeze makes the image usable from other threads.
        /// </summary>
        private BitmapImage GetImage(string filePath)
        {
            BitmapImage img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.None;
            img.UriCachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            img.UriSource = new Uri(filePath, UriKind.RelativeOrAbsolute);
            img.EndInit();
            img.Freeze();
            return img;
        }
    }
}
