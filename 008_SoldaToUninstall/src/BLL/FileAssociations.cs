/*
 * Restores file associations from a settings file left in the given folder, then deletes that file
 * so a second run finds nothing and does nothing.
 */
namespace SoldaTo.Uninstall.BLL
{
    using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationTasks.FileAssociation;
    using System.IO;

    public class FileAssociations
    {
        private string _folderPath;

        public FileAssociations(string folderPath)
        {
            _folderPath = folderPath;
        }

        public void RestoreFileAssociations()
        {
            string fileAssociationJsonPath = Path.Combine(_folderPath, "office_settings.json");

            if (File.Exists(fileAssociationJsonPath))
            {
                var restoreTask = new AssociateOfficeFilesFromSettingsFile(fileAssociationJsonPath);
                restoreTask.Run();

                // The file is deleted only after Run returns; if Run throws, the exception
                // propagates and the settings file stays in place.
                File.Delete(fileAssociationJsonPath);
            }
        }
    }
}
