namespace SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings.Settings {
    /// <summary>
    /// Setting records of the client.
    /// </summary>
    public class Settings {
        /// <summary>
        /// One extension's association: its type name and that type's open command.
        /// </summary>
        public class FileAssociation {
            public string Extension { get; set; }
            public string AssociationName { get; set; }
            public string ApplicationPath { get; set; }
            public string OriginalRegistryValue { get; set; }
        }
    }
}
