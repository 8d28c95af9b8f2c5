using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings.Settings {
    /// <summary>
    /// The Office file associations found before the client took them over (office_settings.json).
    /// </summary>
    public class OfficeSettings {
        public List<Settings.FileAssociation> FileAssociationList { get; set; } = new List<Settings.FileAssociation>();

        public void Save(string path) {
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
