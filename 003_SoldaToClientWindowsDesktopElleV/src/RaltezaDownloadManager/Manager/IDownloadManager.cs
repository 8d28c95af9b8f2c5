namespace SoldaTo.Client.Windows.Desktop.ElleVio.RaltezaDownloadManager.Manager {
    /// <summary>
    /// Download of one file in blocks.
    /// </summary>
    public interface IDownloadManager {
        string FileName { get; }
        byte[] Read(long position, int bytesToRead);
        void Download(string fullFileName, int threadCount);
        void FreeMemory(bool freeAll);
    }
}
