/*
 * Decides whether this mapper client's version meets the server's minimum, returning true only
 * when both strings parse and the client version is at least the required one. A lower version
 * shows an error box. A missing minimum is only logged. A parse failure is logged, shows no
 * message and returns false.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using AlviZa.LogServiceBLL;
using System;
using System.Windows;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks
{
    public class MapperVersionTask : BaseTask<bool>
    {
        private string _mapperClientVersion { get; }
        private string _requiredMapperClientVersion { get; }

        public MapperVersionTask(string mapperClientVersion,string requiredMapperClientVersion)
        {
            _mapperClientVersion = mapperClientVersion;
            _requiredMapperClientVersion = requiredMapperClientVersion;
        }

        public override bool Run()
        {
            bool isSupported = false;
            Log.LogInformation("Checking does MWD Server support Mapper Client version");

            try
            {
                // With no required version from the server, the result stays false and only an
                // information line is logged.
                if(!string.IsNullOrEmpty(_requiredMapperClientVersion))
                {
                    Version clientVersion = new Version(_mapperClientVersion);
                    Version serverRequiredVersion = new Version(_requiredMapperClientVersion);
                    // CompareTo compares part by part: "2.10.0" against "2.9.5" is positive
                    // because 10 > 9. "2.1" against "2.1.0" is negative, because a missing build
                    // part counts as lower than 0.
                    var isValid = clientVersion.CompareTo(serverRequiredVersion);

                    if (isValid >= 0)
                    {
                        isSupported = true;
                        Log.LogInformation("Mapper Client version is supported by MWD server. Mapper Client Version (" + _mapperClientVersion + ") >= Required Mapper Client Version (" + _requiredMapperClientVersion + ")");
                    }
                    else
                    {
                        MessageBox.Show(String.Format($"MWD server requires Mapper Client version {_requiredMapperClientVersion} or higher. Please update your Mapper Client."), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        Log.LogInformation("Mapper Client version is not supported by MWD Server. Mapper Client Version (" + _mapperClientVersion + ") < Required Mapper Client Version (" + _requiredMapperClientVersion + ")");
                    }
                }
                else
                {
                    Log.LogInformation("Can not get MWD Server version. Probably MWD Server version is too old! Required MWD Server Version is 5.4.1.3");
                }
            }
            catch (Exception ex)
            {
                // An unparsable or null client version throws in the Version constructor and ends
                // here with false.
                Log.LogException(ex, "Can not get MWD Server version.Probably MWD Server version is too old!Required MWD Server Version is 5.4.1.3");
            }

            return isSupported;
        }
    }
}
