using Microsoft.Win32;
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings.Settings;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS;
using System;
using System.Linq;
using System.IO;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS.Registry;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationTasks.FileAssociation.Tasks {
    /// <summary>
    /// Associates an extension with a type name and an open command, using assoc and ftype. The
    /// returned record is what the caller stores for a later restore.
    /// </summary>
    public class SetFileAssociationTask : BaseTask<Settings.FileAssociation> {
        private string _extension;
        private string _associationName;
        private string _applicationPath;
        private string _defaultIconPath;
        private string _originalRegistryValue;
        private string[] _addNewAssociationOn;
        private ITask<bool> _addIconToFileTypeTask;

        public SetFileAssociationTask(string extension, string associationName, string applicationPath, string defaultIconPath = "", string[] addNewAssociationOn = null) {
            _extension = extension;
            // The task name is the extension. Callers look up the current association by this
            // name.
            _name = _extension;
            // OriginalRegistryValue holds the association name passed in here.
            _originalRegistryValue = string.Copy(associationName);
            _associationName = associationName;
            _applicationPath = applicationPath;
            _defaultIconPath = defaultIconPath;
            // An existing association is replaced only when its name is in this list. Null means
            // an existing association keeps its name.
            _addNewAssociationOn = addNewAssociationOn;
            _addIconToFileTypeTask = new AddIconToFileTypeTask(_defaultIconPath, _extension);
        }

        public override Settings.FileAssociation Run() {
            Settings.FileAssociation fileAssociation = new Settings.FileAssociation();
            // Status starts as Completed and becomes Error only if a step throws. Command output
            // is never checked for errors.
            _status = TaskStatus.Completed;
            try {
                //Is there an existing assoc
                string commandString = $"assoc {_extension}";
                string associationOutput = CMD.Run(commandString);
                string associationName = string.Empty;

                //No existing association then create and set the icon
                if (associationOutput.Trim().Length == 0) {
                    //Create a new association
                    commandString = $"assoc {_extension}={_associationName}";
                    // A new association takes the given name. The icon is set only when the icon
                    // file exists.
                    associationOutput = CMD.Run(commandString);

                    //Set the icon
                    if (File.Exists(_defaultIconPath)) {
                        _addIconToFileTypeTask.Run();
                    }
                }
                else {
                    //This is an existing association
                    string existingAssociationName = associationOutput.Replace($"{_extension}=", "");

                    //If the exisintg association needs changing then change it
                    if (_addNewAssociationOn != null && _addNewAssociationOn.ToList().Contains(existingAssociationName)) {
                        //Create a new association
                        commandString = $"assoc {_extension}={_associationName}";
                        associationOutput = CMD.Run(commandString);

                        //Set the icon
                        if (File.Exists(_defaultIconPath)) {
                            _addIconToFileTypeTask.Run();
                        }
                    }
                }

                // This is the latest assoc output. The type name is therefore the new one when it
                // was set, and the existing one otherwise. Example: ".abc=AbcFile" gives
                // "AbcFile".
                associationName = associationOutput.Replace($"{_extension}=", "");
                // Any "%1" is removed from the type name before it is used in ftype.
                associationName = associationName.Replace("%1", "");

                //Should we just set the application path or should we also add %1                
                if ( _applicationPath.Contains("%1") ) {
                    // A path that already contains %1 is used as it is. Otherwise the path is
                    // quoted and "%1" appended so the opened file is passed on, also from a path
                    // with spaces. Example: C:\App\app.exe becomes "C:\App\app.exe" "%1".
                    commandString = $"ftype {associationName}={_applicationPath}";
                }
                else {
                    commandString = $"ftype {associationName}=\"{_applicationPath.Trim('"')}\" \"%1\"";
                }

                associationOutput = CMD.Run(commandString);

                //set properties
                fileAssociation.ApplicationPath = _applicationPath;
                fileAssociation.AssociationName = associationName;
                fileAssociation.Extension = _extension;
                fileAssociation.OriginalRegistryValue = _originalRegistryValue;
            }
            catch ( Exception e ) {
                _status = TaskStatus.Error;
                _exception = e;
            }
            // After an error, some or all fields of the record may be unset, so check Status.
            return fileAssociation;
        }
    }
}
