using Newtonsoft.Json;
using System.IO;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings {
    /// <summary>
    /// Reads a settings object from its JSON file.
    /// </summary>
    public static class RALTEZAClientSettings<T> where T : new() {
        /// <summary>
        /// A missing file gives a new, empty object.
        /// </summary>
        public static T Load(string path) {
            if (!File.Exists(path)) {
                return new T();
            }
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T();
        }
    }
}
