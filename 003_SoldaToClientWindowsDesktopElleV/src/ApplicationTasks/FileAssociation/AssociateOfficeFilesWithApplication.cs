using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings;
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings.Settings;
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationTasks.FileAssociation.Tasks;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS.Shell;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using System;
using System.Collections.Generic;
using System.IO;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationTasks.FileAssociation {
    /// <summary>
    /// Runs the added association tasks. It records each extension's association from before the
    /// change in the settings file, so it can be restored later.
    /// </summary>
    public class AssociateOfficeFilesWithApplication : BaseTask<bool> {
        private string _applicationPath;
        private string _settingsFile;
        private OfficeSettings _officeSettingsFile;
        private ITask<Settings.FileAssociation> _getFileAssociationTask;
        private List<ITask<Settings.FileAssociation>> _taskList;

        public AssociateOfficeFilesWithApplication(string applicationPath, string settingsFile) {
            _applicationPath = applicationPath;
            _settingsFile = settingsFile;
            _officeSettingsFile = RALTEZAClientSettings<OfficeSettings>.Load(settingsFile);
            _taskList = new List<ITask<Settings.FileAssociation>>();
        }

        public void AddTask(ITask<Settings.FileAssociation> task) {
            _taskList.Add(task);
        }

        public override bool Run() {
            // Removes the old file before anything else, so only what Save writes below is on
            // disk.
            if (File.Exists(_settingsFile)) {
                File.Delete(_settingsFile);
            }

            foreach ( var task in _taskList ) {
                // The current association is read before the task changes it. task.Name is the
                // extension, since SetFileAssociationTask sets its name to the extension.
                _getFileAssociationTask = new GetFileAssociationTask(task.Name);
                Settings.FileAssociation originalFileAssociation = _getFileAssociationTask.Run();

                Settings.FileAssociation newFileAssociation = task.Run();
                // The stored record keeps the prior name and path. OriginalRegistryValue is taken
                // from the task's result.
                originalFileAssociation.OriginalRegistryValue = newFileAssociation.OriginalRegistryValue;

                // Only completed tasks are recorded, so an extension whose task failed has no
                // entry to restore; nor has one that had no association before. An extension
                // recorded by an earlier run keeps that entry: its association now is the client's.
                if (task.Status == TaskStatus.Completed && originalFileAssociation.Extension != null
                    && !_officeSettingsFile.FileAssociationList.Exists(a => a.Extension == originalFileAssociation.Extension)) {
                    //update settings
                    _officeSettingsFile.FileAssociationList.Add(originalFileAssociation);
                }
            }

            //save in settings
            _officeSettingsFile.Save(_settingsFile);

            //Tell the OS the association has changed
            ShellFunctions.SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
            return true;
        }
    }
}
