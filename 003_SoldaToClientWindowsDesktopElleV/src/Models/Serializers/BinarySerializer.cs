using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Models.Serializers {
    /// <summary>
    /// Reads an object from a file in the binary serialization format.
    /// </summary>
    public class BinarySerializer<T> {
        /// <summary>
        /// A missing or unreadable file gives Success false and the error as Message.
        /// </summary>
        public OperationResult<T> Deserialize(string path) {
            try {
                using (FileStream stream = File.OpenRead(path)) {
                    return new OperationResult<T>((T)new BinaryFormatter().Deserialize(stream), string.Empty, true);
                }
            }
            catch (Exception ex) {
                return new OperationResult<T>(default(T), ex.Message, false);
            }
        }
    }
}
