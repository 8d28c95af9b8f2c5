namespace AlviZa.SoldaToServerBLL.DTO
{
    /// <summary>
    /// One share among several mapped under a single drive letter.
    /// </summary>
    public class StackedShare
    {
        public string ShareName { get; set; }
        public bool DownloadEnabled { get; set; }
        public bool MapperClientEnabled { get; set; }
        public string ProviderType { get; set; }
        public bool IsStorageApi { get; set; }
    }
}
