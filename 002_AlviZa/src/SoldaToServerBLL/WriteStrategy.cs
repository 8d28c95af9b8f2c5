using AlviZa.HttpClientBLL;
using System;
using System.Web;

namespace AlviZa.SoldaToServerBLL
{
    /// <summary>
    /// Tells MapperClientBLL how to call server for the version of the server API for that supports different mechanisms for writing data to the server. Used by servers v5.1.0 and above
    /// </summary>
    public abstract class WriteStrategy
    {
        // steps required for binary compatibility with multiple servers
        // all calls from client will include the server original file before writes so that compaitibility with all servers is assured
        public bool CreateTempFileFromOriginal;
        /// <summary>
        /// Each flag tells the caller which step the server's write protocol needs. Start, Write,
        /// End and Cancel name the server actions to call.
        /// </summary>
        public bool OverwriteExistingFile;  // if true then first operation on temp file will remove all data from temp file
        // allows 6.0 to 6.1 strategy
        public bool FileLengthAtStart;  // servers before 6.1 did not need start call, but start requirement may change if WriteFile5Start must be supported and app does not send prefetch
        public bool LastWriteTimeAtStart;  // client calls Write_6 with writeOffset of long.MaxValue to set LastWriteTimeUtc right after file is opened for write by RaltezaMapperClientBLL
        // length indicates final desired file length. In 6.0 App could call write 10 times with offset=0 for final file to have size of 10 when temp file operation completed
        public bool FileLengthAtEnd;  // final chance to set file length on last call to Write method
        /// <summary>
        /// Set by Write_5. The client releases the lock once writing is done.
        /// </summary>
        public bool UnlockFileAfterWrite;
        public bool ModifiedDataLength;  // In 6.0 it was the responsibility of the client to call setlength after write. Compared to 6.1 it makes it required in some cases. Files would get too big quickly and could not be downloaded with the MMR
        public bool RequiredFileLength;  // In v6 Tempest 28 no call to setFileLength is allowed after the last write call is made; files would be saved at the wrong length
        public bool SequentialWritesOnly;  // Unsupported if PrefetchAPI is supported; Write_6a can support both Async and Non-Async writes
        public bool PollEndStatus;  // if true then end status of write must be polled
        /// <summary>
        /// When this is false, Cancel may return an empty string, as in Write_5.
        /// </summary>
        public bool SupportsCancellation;

        public abstract String Start();
        public abstract String Write();
        public abstract String End();
        public abstract String Cancel();
    }
}
