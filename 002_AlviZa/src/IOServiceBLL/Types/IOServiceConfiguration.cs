namespace AlviZa.IOServiceBLL.Types
{
    /// <summary>Where the drive keeps its local copies: one folder per drive, mirroring the drive's tree.</summary>
    public class IOServiceConfiguration
    {
        public string CacheFolder { get; }

        public IOServiceConfiguration(string cacheFolder)
        {
            CacheFolder = cacheFolder;
        }
    }
}
