/*
 * Describes one chunk of a file download: its start offset, its length, its index in the file's
 * chunk sequence, and whether it has arrived. Create is the only way to build one, and after that
 * only the Downloaded flag can change.
 */
namespace AlviZa.FileTransferBLL.DownloadBLL
{
    public class DownloadFileChunkModel
    {
        public long Position { get; private set; }
        public long Length { get; private set; }
        public long FileSequenceIndex { get; private set; }
        public bool Downloaded { get; set; }

        private DownloadFileChunkModel(long position, long length, long fileSequenceIndex, bool downloaded)
        {
            Position = position;
            Length = length;
            FileSequenceIndex = fileSequenceIndex;
            Downloaded = downloaded;
        }

        public static DownloadFileChunkModel Create(long position, long length, long fileSequenceIndex, bool downloaded)
        {
            return new DownloadFileChunkModel(position, length, fileSequenceIndex, downloaded);
        }
    }
}
