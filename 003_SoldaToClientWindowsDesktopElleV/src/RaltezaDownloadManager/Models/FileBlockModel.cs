/*
 * Plain settable data for one file block: a long position and sequence index, an int length, and
 * three boolean status flags.
 */
namespace SoldaTo.Client.Windows.Desktop.ElleVio.RaltezaDownloadManager.Models
{
    public class FileBlockModel
    {
        public long Position { get; set; }
        public int Length { get; set; }
        public long FileSequenceIndex { get; set; }

        public bool Downloaded { get; set; }
        public bool Error { get; set; }
        public bool IncompleteDownload { get; set; }
    }
}
