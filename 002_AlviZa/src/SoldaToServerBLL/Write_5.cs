/*
 * Supplies the WriteFile5 endpoint names and the compatibility flags that a caller reads from a
 * WriteStrategy.
 */
using AlviZa.HttpClientBLL;
using System;
using System.Web;

namespace AlviZa.SoldaToServerBLL
{
    /// <summary>
    /// Write strategy for Healy and Comet servers =v5.1.0 and v5.2.7 and above
    /// </summary>
    public class Write_5 : WriteStrategy
    {
        override public String Start()
        {
            return "WriteFile5Start";
        }

        override public String Write()
        {
            return "WriteFile5";
        }

        override public String End()
        {
            return "WriteFile5End";
        }

        override public String Cancel()
        {
            // There is no cancel endpoint, so an empty name is returned, and SupportsCancellation
            // stays false.
            return string.Empty;
        }

        public Write_5()
        {
            // Only these four flags are set. Every other WriteStrategy flag keeps its default of
            // false.
            CreateTempFileFromOriginal = true;
            UnlockFileAfterWrite = true;
            ModifiedDataLength = true;
            RequiredFileLength = true;
        }
    }
}
