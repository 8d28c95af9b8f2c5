/*
 * Restores Office file associations from a settings file written earlier. The settings are loaded
 * once in the constructor. Run then turns each saved entry into a SetFileAssociationTask, which
 * re-points the extension only if its current association equals the recorded
 * OriginalRegistryValue. It runs all those tasks in order and then restarts explorer so the shell
 * picks up the change. If the settings file is missing, Run returns false and changes nothing.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings;
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings.Settings;
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationTasks.FileAssociation.Tasks;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS.Tasks;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using System.Collections.Generic;
using System.IO;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationTasks.FileAssociation {
    public class AssociateOfficeFilesFromSettingsFile : BaseTask<bool> {
        private string _settingsFile;
        private OfficeSettings _officeSettingsFile;
        private List<ITask<Settings.FileAssociation>> _taskList;

        public AssociateOfficeFilesFromSettingsFile(string settingsFile) {
            _settingsFile = settingsFile;
            _officeSettingsFile = RALTEZAClientSettings<OfficeSettings>.Load(settingsFile);
            _taskList = new List<ITask<Settings.FileAssociation>>();
        }

        public override bool Run() {
            if (!File.Exists(_settingsFile)) {
                return false;
            }

            // OriginalRegistryValue is the association the client set, the one to be replaced.
            foreach (var fileAssociation in _officeSettingsFile.FileAssociationList) {
                _taskList.Add(new SetFileAssociationTask(fileAssociation.Extension, fileAssociation.AssociationName, fileAssociation.ApplicationPath, addNewAssociationOn: new[] { fileAssociation.OriginalRegistryValue }));
            }

            // Each task's own result and status are not checked here, so Run returns true even if
            // some tasks ended with an error status.
            foreach (var task in _taskList) {
                task.Run();
            }

            // Runs once, after every task has finished, rather than once per extension.
            new RestartProcessTask("explorer").Run();
            return true;
        }
    }
}
