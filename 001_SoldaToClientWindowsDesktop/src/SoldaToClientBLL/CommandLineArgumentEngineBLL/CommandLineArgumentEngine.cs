/*
 * Parses switches such as /q, or -s with a value, into a CommandLineArgumentModel. The constructor
 * keeps a lowercased copy of every argument, so matching is case-insensitive and string values
 * also reach the model in lower case. Run asks GetArgumentValue about each known letter. It copies
 * a result into the model only when GetArgumentValue reports that the switch appeared.
 */
using SoldaTo.Client.Windows.Desktop.SoldaToClientBLL.CommandLineArgumentEngineBLL.Models;
using System;
using System.Linq;

namespace SoldaTo.Client.Windows.Desktop.SoldaToClientBLL.CommandLineArgumentEngineBLL
{
    public class CommandLineArgumentEngine
    {
        private string[] _commandLineArgumentArray;

        public CommandLineArgumentEngine(string[] commandLineArgumentArray)
        {
            _commandLineArgumentArray = new string[commandLineArgumentArray.Length];
            for (int i = 0; i < _commandLineArgumentArray.Length; i++)
            {
                _commandLineArgumentArray[i] = commandLineArgumentArray[i].ToLower();
            }
        }

        public CommandLineArgumentModel Run()
        {
            var commandLineArgumentModel = new CommandLineArgumentModel();
            bool hasValue = false;

            string driveLetter = GetArgumentValue<string>("d", string.Empty, out hasValue);
            if (hasValue)
            {
                commandLineArgumentModel.DriveLetter.Value = driveLetter;
            }

            bool mapOnStartUp = GetArgumentValue<bool>("m", false, out hasValue);
            if (hasValue)
            {
                commandLineArgumentModel.MapOnStartUp.Value = mapOnStartUp;
            }

            bool quietMode = GetArgumentValue<bool>("q", false, out hasValue);
            if (hasValue)
            {
                commandLineArgumentModel.QuietMode.Value = quietMode;
            }

            bool rememberMe = GetArgumentValue<bool>("r", false, out hasValue);
            if (hasValue)
            {
                commandLineArgumentModel.RememberMe.Value = rememberMe;
            }

            bool showExplorer = GetArgumentValue<bool>("w", true, out hasValue);
            if (hasValue)
            {
                commandLineArgumentModel.ShowExplorer.Value = showExplorer;
            }

            bool openOfficeFiles = GetArgumentValue<bool>("a", true, out hasValue);
            if (hasValue)
            {
                commandLineArgumentModel.OpenOfficeFiles.Value = openOfficeFiles;
            }

            string serverUrl = GetArgumentValue<string>("s", string.Empty, out hasValue);
            if (hasValue)
            {
                commandLineArgumentModel.ServerUrl.Value = serverUrl;
            }

            bool showRecentFilesAndFolders = GetArgumentValue<bool>("p", false, out hasValue);
            if (hasValue)
            {
                commandLineArgumentModel.ShowRecentFilesAndFolders.Value = showRecentFilesAndFolders;
            }

            string username = GetArgumentValue<string>("u", string.Empty, out hasValue);
            if(hasValue)
            {
                // Because the arguments are already lowercased, "current" matches in any case. The
                // same text still goes through ExpandEnvironmentVariables into Username, so "/u
                // current" sets both UseMyCurrentLogin and Username.
                if (username.Equals("current", StringComparison.CurrentCultureIgnoreCase))
                {
                    commandLineArgumentModel.UseMyCurrentLogin.Value = true;
                }

                commandLineArgumentModel.Username.Value = Environment.ExpandEnvironmentVariables(username);
            }
            
            return commandLineArgumentModel;
        }

        /// <summary>
        /// The parsing mode comes from the runtime type of defaultValue. A bool parameter is a
        /// plain switch: its presence alone yields true, whatever the default, and a following word
        /// such as "false" is ignored. Any other type takes the next array element and converts it
        /// with Convert.ChangeType.
        /// </summary>
        private T GetArgumentValue<T>(string param, T defaultValue, out bool hasValue)
        {
            hasValue = true;

            if (defaultValue is bool)
            {
                var cmdArg = Array.Find(_commandLineArgumentArray, x => x == $"/{param}" || x == $"-{param}");
                if (cmdArg == default(string))
                {
                    hasValue = false;
                    return defaultValue;
                }

                return (T)Convert.ChangeType(true, typeof(T));
            }

            // FindIndex returns the first occurrence, so a switch given twice uses the value after
            // its first appearance.
            var position = _commandLineArgumentArray.ToList().FindIndex(x => x == $"/{param}" || x == $"-{param}");
            if (position == -1)
            {
                hasValue = false;
                return defaultValue;
            }

            T value;
            try
            {
                // hasValue stays true on every path below. A missing next element, an empty
                // string, a failed conversion, or a value starting with / or - all give
                // defaultValue. Example: for "/d -m", DriveLetter is set to string.Empty and
                // MapOnStartUp to true.
                var cmdArgVal = _commandLineArgumentArray[position + 1];

                if (cmdArgVal[0] == '/' || cmdArgVal[0] == '-')
                {
                    value = defaultValue;
                }
                else
                {
                    value = (T)Convert.ChangeType(cmdArgVal, typeof(T));
                }
            }
            catch
            {
                value = defaultValue;
            }
            
            return value;
        }
    }
}
