using System;
using System.Linq;
using System.Text.RegularExpressions;
using AlviZa.MwdServerBLL;
using SoldaTo.Client.Windows.Desktop.BLL;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.FileUploadServerApiBLL
{
    /// <summary>
    /// The bulk uploader's server calls over the signed-in MwdServer.
    /// </summary>
    public class MwdServerFileUploadApi : IFileUploadApi
    {
        /// <summary>The share name the server browser shows for a drive of stacked shares; its paths start at the server's root.</summary>
        private const string StackedShares = "MWD";
        private static readonly Regex DrivePath = new Regex(@"^(?<DriveLetter>[A-Za-z]:) \((?<ShareName>[^)]*)\)(?<SubPath>.*)$");

        private readonly MwdServer _server;

        public MwdServerFileUploadApi(MwdServer server)
        {
            _server = server;
        }

        public string ServerName => _server.MwdServerName;

        public string SessionId => _server.SessionId;

        /// <summary>
        /// A failure (an ended session too) comes as an AggregateException holding the server's
        /// error, the form MainUploadWindow looks into. Uploads straight to the storage are not
        /// offered: every file goes through the server's write calls.
        /// </summary>
        public bool DirectoryExists(string path, out string providerType, out bool canUploadDirectly)
        {
            var info = _server.FolderGetDirectoryInfo(path);
            providerType = info?.ProviderType ?? string.Empty;
            canUploadDirectly = false;
            return info != null && info.Exists;
        }

        public string[] GetDrives()
        {
            var shares = _server.GetServerConfig2(_server.UseMyCurrentLogin).mwdShares ?? new MwdShare[0];
            return shares.Select(s => $"{s.DriveLetter.TrimEnd(':')}: ({(string.IsNullOrEmpty(s.GetShareName()) ? StackedShares : s.GetShareName())})").ToArray();
        }

        public string[] GetChildren(string path, out bool success)
        {
            var match = DrivePath.Match(path);
            string shareName = match.Groups["ShareName"].Value;
            string serverPath = shareName == StackedShares ? match.Groups["SubPath"].Value : shareName + match.Groups["SubPath"].Value;
            var children = _server.FolderGetChildrenStatic(serverPath);
            success = children.Success;
            return success ? children.Result.Where(f => f.IsFolder).Select(f => path.TrimEnd('\\') + "\\" + f.Name).ToArray() : new string[0];
        }

        public bool FileExists(string path)
        {
            return _server.FileGetFileInfo(path)?.Exists == true;
        }

        public bool SetFileLength(string path, long length)
        {
            return _server.FileSetLength(path, length);
        }

        public void SetFileDateTimeStamp(string path, DateTime creationTimeUtc, DateTime lastAccessTimeUtc, DateTime lastWriteTimeUtc)
        {
            if (!MwdApi.Get<bool>(ServerName, "file", "SetFileDateTimeStamp", MwdApi.Query("sessionId", SessionId, "path", path,
                "creationTimeUtc", creationTimeUtc, "lastAccessTimeUtc", lastAccessTimeUtc, "lastWriteTimeUtc", lastWriteTimeUtc)))
            {
                throw new Exception($"Unable to set the time stamps of {path}");
            }
        }

        public bool DeleteFile(string path)
        {
            return _server.FileDeleteFile(path);
        }
    }
}
