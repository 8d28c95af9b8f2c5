/*
 * Checks the server's version against the required minimum and returns true when the server's
 * version is equal or higher. A lower version shows a message box and logs an error. An empty
 * server version, or any parse failure, only logs an error and returns false.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using AlviZa.LogServiceBLL;
using System;
using System.Windows;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks
{
    public class ServerVersionTask : BaseTask<bool>
    {
        private string _serverVersion { get; }
        private string _requiredServerVersion { get; }

        public ServerVersionTask(string serverVersion,string requiredServerVersion)
        {
            _serverVersion = serverVersion;
            _requiredServerVersion = requiredServerVersion;
        }

        public override bool Run()
        {
            bool isValid = false;
            Log.LogInformation("Checking MWD Server version");
            try
            {
                if (!string.IsNullOrEmpty(_serverVersion))
                {
                    Version curentVersion = new Version(_serverVersion);
                    Version requiredVersion = new Version(_requiredServerVersion);
                    var valid = curentVersion.CompareTo(requiredVersion);

                    if (valid >= 0)
                    {
                        isValid = true;
                        Log.LogInformation("MWD server version is valid. Curent MWD Server Version ({0}) >= Required MWD Server Version ({1})", _serverVersion, _requiredServerVersion);
                    }
                    else
                    {
                        isValid = false;
                        System.Windows.MessageBox.Show(string.Format($"MWD client requires Server Version {_requiredServerVersion} or higher. Please update your Server"));
                        Log.LogError("MWD server version is not valid. Curent MWD Server Version ({0}) < Required MWD Server Version ({1})", _serverVersion, _requiredServerVersion);
                    }
                }
                else
                {
                    isValid = false;
                    Log.LogError("Can not get MWD Server version. Probably MWD Server version is too old!. Required MWD Server Version is {0}", _requiredServerVersion);
                }
            }
            catch (Exception ex)
            {
                isValid = false;
                // A null or malformed required version also ends here. For example, a null string
                // makes the Version constructor throw, and the result is false.
                Log.LogError("Can not get MWD Server version. Probably MWD Server version is too old! Required MWD Server Version is {0} Error: {1}", _requiredServerVersion,ex.ToString());
            }

            return isValid;
        }
    }
}
