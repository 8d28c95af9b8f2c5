/*
 * Rewrites an enumerated directory entry into a zero-size placeholder .txt name that wraps the
 * original file name, tagged either as a blocked type or as over the download size limit.
 */
using callback.CBFSConnect;


namespace AlviZa.VirtualDriveBLL.Common
{
    public static class CbfsEnumerateDirectoryEventArgsExtensions
    {
        public static void MarkFileAsBlocked(this CbfsEnumerateDirectoryEventArgs args, string fileName)
        {
            args.FileName = "[blocked file type][" + fileName + "].txt";
            args.Size = 0;
        }

        public static void MarkFileAsExceedFileSizeLimit(this CbfsEnumerateDirectoryEventArgs args, string fileName)
        {
            args.FileName = "[exceeded max download size][" + fileName + "].txt";
            args.Size = 0;
        }
    }
}
