/*
 * Supplies the WriteFile6 endpoint names, including a cancel endpoint, and the flags for this
 * write protocol. Write_6a inherits everything here except the Write name.
 */
using AlviZa.Common;
using System;
using System.Web;
using AlviZa.HttpClientBLL;
using AlviZa.HttpClientBLL.RequestTypes;

namespace AlviZa.SoldaToServerBLL
{
    /// <summary>
    /// Write strategy for Tempest servers v6.1.0 and above
    /// </summary>
    public class Write_6 : WriteStrategy
    {
        override public String Start()
        {
            return "WriteFile6Start";
        }

        override public String Write()
        {
            return "WriteFile6";
        }

        override public String End()
        {
            return "WriteFile6End";
        }

        override public String Cancel()
        {
            // Paired with SupportsCancellation being set true in the constructor.
            return "WriteFile6Cancel";
        }

        public Write_6()
        {
            // CreateTempFileFromOriginal, UnlockFileAfterWrite, ModifiedDataLength,
            // RequiredFileLength and FileLengthAtEnd are left false, unlike Write_5.
            OverwriteExistingFile = true;
            SequentialWritesOnly = true;
            FileLengthAtStart = true;
            LastWriteTimeAtStart = true;  
            PollEndStatus = true;
            SupportsCancellation = true;
        }
    }
}
