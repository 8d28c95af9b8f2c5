/*
 * Pairs an upload link with the UTC time it expires.
 */
using System;

namespace AlviZa.VirtualDriveBLL.Types
{
    public class UploadSession
    {
        public string Link { get; set; }
        public DateTime ExpiresOnUtc { get; set; }
    }
}
