/*
 * Normalises values entered in settings: drive letters are turned into the "X:" form, and
 * usernames have environment variables or the literal placeholder "username" expanded.
 */
using System;
using System.Security.Principal;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services.UtilityServiceBLL {
    public class UtilityService : IUtilityService {
        public string ProcessDriveLetter(string driveLetter, string defaultDriveLetter = "W:") {
            string processedDriveLetter = defaultDriveLetter;
            // Examples: "d" gives "D:". "d:" is returned as "d:" because the two-character branch
            // returns before uppercasing. "1", "" and "dd:" all fall back to the default, which is
            // uppercased.
            if ( driveLetter.Length == 1 ) {
                if ( Char.IsLetter(driveLetter[0]) ) {
                    processedDriveLetter = $"{driveLetter[0]}:";
                }
            }
            else if ( driveLetter.Length == 2 ) {
                if ( Char.IsLetter(driveLetter[0]) && driveLetter[1] == ':' ) {
                    return driveLetter;
                }
            }
            return processedDriveLetter.ToUpper();
        }

        public string ProcessUsername(string username) {
            string processedUsername = string.Empty;

            //check if username is a system environment variable, ex %USERNAME%
            if ( username.IndexOf('%') > -1 ) {
                // Any '%' triggers expansion, so "%USERNAME%" becomes the current account name,
                // and variables that are not defined stay as written.
                processedUsername = Environment.ExpandEnvironmentVariables(username);
            }
            else if ( username.Equals("username", StringComparison.CurrentCultureIgnoreCase) ) {
                var parts = WindowsIdentity.GetCurrent().Name.Split('\\');
                processedUsername = (parts.Length == 2) ? parts[1] : parts[0];
            }
            else {
                processedUsername = username;
            }
            return processedUsername;
        }
    }
}
