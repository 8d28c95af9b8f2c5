/*
 * Sets the DefaultIcon of the file type that an extension is currently associated with. It asks
 * cmd's assoc command for the extension's type name. If write permission on that HKEY_CLASSES_ROOT
 * key is reported, it creates the DefaultIcon subkey and writes the icon path, with index 0, as
 * the key's default value. It returns false when the extension has no association or the key
 * cannot be written or created.
 */
using Microsoft.Win32;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS.Registry;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using System.Security.Permissions;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationTasks.FileAssociation.Tasks {
    public class AddIconToFileTypeTask : BaseTask<bool> {
        private string _extension;
        private string _iconPath;

        public AddIconToFileTypeTask(string iconPath, string extension) {
            _iconPath = iconPath;
            _extension = extension;
        }

        public override bool Run() {
            string associationOutput = CMD.Run($"assoc {_extension}");
            if (associationOutput.Trim().Length == 0) {
                return false;
            }

            // assoc prints "extension=TypeName", so removing the "extension=" prefix leaves the
            // type name: ".abc=MyType" gives "MyType".
            string associationName = associationOutput.Replace($"{_extension}=", "");

            string registomeregkey = $"HKEY_CLASSES_ROOT\\{associationName}\\DefaultIcon";
            if (new RegistryPermission(PermissionState.None).HavePermissionsOnKey(RegistryPermissionAccess.Write, registomeregkey)) {
                RegistryKey createdRecord = Registry.ClassesRoot.CreateSubKey($"{associationName}\\DefaultIcon");
                if (createdRecord != null) {
                    // The empty value name sets the key's default value. The form "path",0 selects
                    // the first icon in the file, for example "C:\icons\a.ico",0.
                    createdRecord.SetValue("", $"\"{_iconPath}\",0");
                    return true;
                }
            }

            return false;
        }
    }
}
