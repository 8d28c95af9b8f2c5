using System.IO;
using System.Security.AccessControl;

namespace SoldaTo.Client.Windows.Desktop.ElleVio {
    /// <summary>
    /// Grants a user rights on a file.
    /// </summary>
    public class FileSystemAccess {
        /// <summary>
        /// Gives the user read, write and modify rights on the file.
        /// </summary>
        public void FileNameGrantAccessRWM(string path, string user) {
            FileInfo fileInfo = new FileInfo(path);
            FileSecurity fileSecurity = fileInfo.GetAccessControl();
            fileSecurity.AddAccessRule(new FileSystemAccessRule(user,
                FileSystemRights.Read | FileSystemRights.Write | FileSystemRights.Modify, AccessControlType.Allow));
            fileInfo.SetAccessControl(fileSecurity);
        }
    }
}
