namespace AlviZa.VirtualDriveBLL
{
    /// <summary>
    /// Where a share is mounted: the drive letter ("M:"), the point CBFS mounts (the drive letter,
    /// or a network point such as "M:;server;share"), the share's name and the drive root's path
    /// on the server ("dav/Share").
    /// </summary>
    public class VirtualDriveMountingPoint
    {
        public string DriveLetter { get; set; }
        public string Point { get; set; }
        public string ShareName { get; set; }
        public string ServerSharePath { get; set; }
    }
}
