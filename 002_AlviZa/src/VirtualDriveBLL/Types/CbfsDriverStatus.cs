/*
 * Holds a driver status text, a numeric status code and a version number.
 */
namespace AlviZa.VirtualDriveBLL.Types
{
    public class CbfsDriverStatus
    {
        public string DriverStatus { get; set; } = string.Empty;
        public int Status { get; set; }
        public long Version { get; set; }
    }
}
