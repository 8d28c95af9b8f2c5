using System;
using System.Threading;
using AlviZa.MwdServerBLL;
using SoldaTo.Client.Windows.Desktop.Models;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadBLL
{
    /// <summary>
    /// Writes one file to the server, chunk after chunk in file order. Without ApiWriteFile5 each
    /// chunk is a WriteFile3 call; with it the file is an upload of its own (WriteFile5 for an SMB
    /// folder, WriteFile6 for the others): started with the first chunk and ended with the last,
    /// so the file appears on the server whole. A failure is the result, not an exception.
    /// </summary>
    public class WriteFile : IDisposable
    {
        private readonly string _serverName;
        private readonly string _sessionId;
        private readonly string _serverFilePath;
        private readonly bool _smb;
        private readonly long _fileSize;
        private readonly DateTime _lastWriteTimeUtc;
        private readonly bool _apiWriteFile5;
        private string _fileId;
        private bool _ended;

        /// <param name="canUploadDirectly">Uploads straight to the storage are not written: the server's write calls are used.</param>
        public WriteFile(string serverName, string sessionId, string serverFilePath, string providerType, bool canUploadDirectly, long fileSize, DateTime lastWriteTimeUtc, bool apiWriteFile5)
        {
            _serverName = serverName;
            _sessionId = sessionId;
            _serverFilePath = serverFilePath;
            _smb = providerType == "SMB";
            _fileSize = fileSize;
            _lastWriteTimeUtc = lastWriteTimeUtc;
            _apiWriteFile5 = apiWriteFile5;
        }

        public WriteFileResult Execute(long startIndex, int count, byte[] buffer)
        {
            var content = buffer;
            if (buffer.Length != count)
            {
                content = new byte[count];
                Array.Copy(buffer, content, count);
            }
            try
            {
                if (!_apiWriteFile5)
                {
                    MwdApi.PostAsync<FileSystemInfoEx>(_serverName, "file", "WriteFile3", MwdApi.Query("sessionId", _sessionId, "path", _serverFilePath,
                        "startIndex", startIndex, "totalLength", _fileSize, "unlockFileAfterWrite", false, "getFileInfo", false), content).Wait();
                    return new WriteFileResult { Success = true };
                }

                string w = _smb ? "WriteFile5" : "WriteFile6";
                if (_fileId == null)
                {
                    _fileId = _smb
                        ? MwdApi.Get<string>(_serverName, "file", "WriteFile5Start", MwdApi.Query("sessionId", _sessionId, "path", _serverFilePath, "createTempFileFromOriginalFile", true))
                        : MwdApi.Get<string>(_serverName, "file", "WriteFile6Start", MwdApi.Query("sessionId", _sessionId, "path", _serverFilePath,
                            "fileLength", _fileSize, "overwriteExistingFile", true, "lastWriteTimeUtc", _lastWriteTimeUtc));
                }
                long written = MwdApi.PostAsync<long>(_serverName, "file", w, MwdApi.Query("sessionId", _sessionId, "fileId", _fileId, "startIndex", startIndex,
                    "unlockFileAfterWrite", _smb ? (object)false : null), content).Result;
                if (written != count)
                {
                    return new WriteFileResult { Message = $"{_serverFilePath}: {written} of {count} bytes saved" };
                }
                if (startIndex + count >= _fileSize)
                {
                    return End(w);
                }
                return new WriteFileResult { Success = true };
            }
            catch (Exception e)
            {
                return new WriteFileResult { Message = (e.InnerException ?? e).Message };
            }
        }

        /// <summary>The last chunk is written: the server puts the file in place (WriteFile6 reports when it is done).</summary>
        private WriteFileResult End(string w)
        {
            string answer = MwdApi.Get<string>(_serverName, "file", w + "End", MwdApi.Query("sessionId", _sessionId, "fileId", _fileId, "checksum", string.Empty,
                "requiredFileLength", _smb ? (object)_fileSize : null, "modifiedDataLength", _smb ? (object)_fileSize : null));
            _ended = true;
            if (!string.Equals(answer, "true", StringComparison.OrdinalIgnoreCase))
            {
                return new WriteFileResult { Message = answer };
            }
            while (!_smb)
            {
                string status = MwdApi.Get<string>(_serverName, "file", "WriteFile6Status", MwdApi.Query("sessionId", _sessionId, "fileId", _fileId));
                if (status == "Success")
                {
                    break;
                }
                if (!status.StartsWith("InProgress"))
                {
                    return new WriteFileResult { Message = status };
                }
                Thread.Sleep(1000);
            }
            return new WriteFileResult { Success = true };
        }

        /// <summary>An upload started and not ended (a cancel, a failed chunk) is dropped on the server.</summary>
        public void Dispose()
        {
            if (_fileId != null && !_ended)
            {
                _ended = true;
                try
                {
                    MwdApi.Get<bool>(_serverName, "file", "WriteFile6Cancel", MwdApi.Query("sessionId", _sessionId, "fileId", _fileId));
                }
                catch (Exception)
                {
                }
            }
        }
    }

    public class WriteFileResult
    {
        public bool Success { get; set; }
        /// <summary>Why the write failed.</summary>
        public string Message { get; set; }
    }
}
