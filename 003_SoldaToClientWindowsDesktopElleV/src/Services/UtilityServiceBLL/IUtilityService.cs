/*
 * Cleans up a drive letter, with "W:" as the default argument, and a user name.
 */
namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services.UtilityServiceBLL {
    public interface IUtilityService {
        string ProcessDriveLetter(string driveLetter, string defaultDriveLetter = "W:");
        string ProcessUsername(string username);
    }
}
