namespace AlviZa.WindowsApi.Types
{
    /// <summary>
    /// A volume's size and free space in bytes. A new instance holds the default size the drive
    /// shows while the server's figures are unknown.
    /// </summary>
    public class DiskSpace
    {
        public const long DefaultSize = 1024L * 1024 * 1024 * 1024;

        public long TotalNumberOfBytes { get; set; } = DefaultSize;
        public long TotalNumberOfFreeBytes { get; set; } = DefaultSize;
        public long FreeBytesAvailable { get; set; } = DefaultSize;

        public bool IsDefault()
        {
            return TotalNumberOfBytes == DefaultSize && TotalNumberOfFreeBytes == DefaultSize;
        }

        public bool IsEmpty()
        {
            return TotalNumberOfBytes == 0;
        }

        public void Update(DiskSpace diskSpace)
        {
            TotalNumberOfBytes = diskSpace.TotalNumberOfBytes;
            TotalNumberOfFreeBytes = diskSpace.TotalNumberOfFreeBytes;
            FreeBytesAvailable = diskSpace.FreeBytesAvailable;
        }
    }
}
