using System.Collections.Generic;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Utilities {
    public static class MwdConstants {
        /// <summary>
        /// Runtime licence key of the virtual drive library. Not part of this source: empty.
        /// </summary>
        public static readonly string RuntimeLicense = string.Empty;

        /// <summary>
        /// Extensions of the Office files, lower-case with the leading dot.
        /// </summary>
        public static readonly IEnumerable<string> OfficeFileExtensions = new[] {
            ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx"
        };
    }
}
