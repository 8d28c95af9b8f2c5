/*
 * Reads an extension's current association by running assoc and then ftype through CMD.Run. It
 * returns a FileAssociation holding the extension, the type name and the ftype command. When assoc
 * prints nothing, the returned object is left with its fields unset.
 * AssociateOfficeFilesWithApplication relies on this: a null Extension keeps that entry out of the
 * saved settings.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings.Settings;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationTasks.FileAssociation.Tasks {
    public class GetFileAssociationTask : BaseTask<Settings.FileAssociation> {
        private string _extension;

        public GetFileAssociationTask(string extension) {
            _extension = extension;
        }

        public override Settings.FileAssociation Run() {
            Settings.FileAssociation fileAssociation = new Settings.FileAssociation();
            //assoc (extension)
            string output = CMD.Run($"assoc {_extension}");
            if (output.Trim().Length == 0) {
                return fileAssociation;
            }

            string associationName = output.Replace($"{_extension}=", "");

            //ftype (associationName)
            output = CMD.Run($"ftype {associationName}");
            // ftype prints "TypeName=command". Removing the prefix leaves the whole open command,
            // which may hold quotes and arguments such as "%1", not just an executable path.
            string path = output.Replace($"{associationName}=", "");

            //fill out fields
            fileAssociation.ApplicationPath = path;
            fileAssociation.AssociationName = associationName;
            fileAssociation.Extension = _extension;
            return fileAssociation;
        }
    }
}
