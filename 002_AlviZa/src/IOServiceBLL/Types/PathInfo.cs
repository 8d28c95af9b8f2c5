namespace AlviZa.IOServiceBLL.Types
{
    /// <summary>A drive path split up: "\dir\file" gives DirectoryPath "\dir" and FileName "file".</summary>
    public class PathInfo
    {
        public string DirectoryPath { get; set; }
        public string FileName { get; set; }
        public string FullPath { get; set; }
    }
}
