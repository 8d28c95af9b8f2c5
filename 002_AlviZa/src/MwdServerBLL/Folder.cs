/*
 * Wraps the server's folder actions as single HTTP GETs through MwdApi. Each comes in a session-id
 * form and a Windows-login form, which differ only in the action name and the first query
 * parameter. The listing and accessibility checks catch failures and turn them into
 * OperationResult values. Create, delete, move and info calls let MwdApi's exceptions reach the
 * caller. Only GetChildren picks its action from the server version and can ask for gzip; no state
 * is kept between calls.
 */
using AlviZa.VirtualDriveBLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using SoldaTo.Client.Windows.Desktop.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlviZa.MwdServerBLL
{
    /// <summary>
    /// Folder calls (api/v1/folder/...), one request each: the session variant takes the session
    /// id, the ...Win variant the Windows login (DOMAIN\user) of the current user.
    /// </summary>
    public static class Folder
    {
        /// <summary>
        /// The entries of a folder ("" = the shares). Servers from 6.4.0.80 answer GetChildren4,
        /// from 5.4.2.5 hidden files are asked for too. A failure is no exception: Success false,
        /// Message "SessionIsExpired" for an ended session (the drive events are told), otherwise
        /// the server's error text.
        /// </summary>
        public static async Task<OperationResult<List<FileSystemInfoEx>>> GetChildren(string server, string serverVersion, string sessionId, string path, bool supportsGetChildrenHiddenFiles, bool supportsCompression, VirtualDriveEvents virtualDriveEvents)
        {
            bool getChildren4 = Version.TryParse(serverVersion, out var version) && version >= new Version("6.4.0.80");
            // This runs before the try, so path must not be null. Trailing slashes and backslashes
            // are trimmed, so "Share/Docs/" goes as "Share/Docs". skipHiddenFiles is sent as False
            // only for servers with hidden-file support that do not use GetChildren4; otherwise
            // the null value makes Query leave the parameter out.
            var query = MwdApi.Query("sessionId", sessionId, "path", path.TrimEnd('/', '\\'),
                "skipHiddenFiles", supportsGetChildrenHiddenFiles && !getChildren4 ? (object)false : null);
            try
            {
                // acceptGzip only adds the request header. MwdApi decompresses whenever the
                // response declares gzip, whatever this flag is.
                var children = await MwdApi.GetAsync<List<FileSystemInfoEx>>(server, "folder", getChildren4 ? "GetChildren4" : "GetChildren", query, acceptGzip: supportsCompression).ConfigureAwait(false);
                // A JSON null answer becomes an empty list, so a successful result never carries a
                // null list.
                return new OperationResult<List<FileSystemInfoEx>>(children ?? new List<FileSystemInfoEx>(), string.Empty, true);
            }
            catch (Exception ex)
            {
                // The server's error text becomes the exception message in MwdApi, so expiry is
                // recognised by this case-sensitive substring match.
                if (ex.Message.Contains("Session is expired"))
                {
                    // With no events object nobody is notified, but the result still says
                    // SessionIsExpired.
                    virtualDriveEvents?.InvokeSessionIsExpired(null);
                    return new OperationResult<List<FileSystemInfoEx>>(null, "SessionIsExpired", false);
                }
                // Every other failure, including network errors and timeouts, gives a null Result
                // and the exception's own message.
                return new OperationResult<List<FileSystemInfoEx>>(null, ex.Message, false);
            }
        }

        /// <summary>
        /// The listing for a Windows login always uses the GetChildrenWin action: there is no
        /// version check, no hidden-files parameter and no gzip. On expiry it raises no event but
        /// still gives the "SessionIsExpired" message.
        /// </summary>
        public static async Task<OperationResult<List<FileSystemInfoEx>>> GetChildrenWin(string server, string currentLogin, string path)
        {
            try
            {
                var children = await MwdApi.GetAsync<List<FileSystemInfoEx>>(server, "folder", "GetChildrenWin", MwdApi.Query("currentLogin", currentLogin, "path", path.TrimEnd('/', '\\'))).ConfigureAwait(false);
                return new OperationResult<List<FileSystemInfoEx>>(children ?? new List<FileSystemInfoEx>(), string.Empty, true);
            }
            catch (Exception ex)
            {
                return new OperationResult<List<FileSystemInfoEx>>(null, ex.Message.Contains("Session is expired") ? "SessionIsExpired" : ex.Message, false);
            }
        }

        /// <summary>
        /// Creates the folder `name` inside `path`.
        /// </summary>
        public static Task<bool> CreateDirectory(string server, string sessionId, string path, string name)
        {
            // Unlike the listing calls, path is sent untrimmed. A failure throws out of the
            // returned task.
            return MwdApi.GetAsync<bool>(server, "folder", "CreateDirectory", MwdApi.Query("sessionId", sessionId, "path", path, "name", name));
        }

        public static Task<bool> CreateDirectoryWin(string server, string currentLogin, string path, string name)
        {
            return MwdApi.GetAsync<bool>(server, "folder", "CreateDirectoryWin", MwdApi.Query("currentLogin", currentLogin, "path", path, "name", name));
        }

        public static Task<bool> DeleteDirectory(string server, string sessionId, string path)
        {
            return MwdApi.GetAsync<bool>(server, "folder", "DeleteDirectory", MwdApi.Query("sessionId", sessionId, "path", path));
        }

        public static Task<bool> DeleteDirectoryWin(string server, string currentLogin, string path)
        {
            return MwdApi.GetAsync<bool>(server, "folder", "DeleteDirectoryWin", MwdApi.Query("currentLogin", currentLogin, "path", path));
        }

        /// <summary>
        /// The folder's entry, null when there is none.
        /// </summary>
        public static Task<FileSystemInfoEx> GetDirectoryInfo(string server, string sessionId, string path)
        {
            // A JSON null answer deserializes to null, which is how "no entry" reaches the caller.
            return MwdApi.GetAsync<FileSystemInfoEx>(server, "folder", "GetDirectoryInfo", MwdApi.Query("sessionId", sessionId, "path", path));
        }

        public static Task<FileSystemInfoEx> GetDirectoryInfoWin(string server, string currentLogin, string path)
        {
            return MwdApi.GetAsync<FileSystemInfoEx>(server, "folder", "GetDirectoryInfoWin", MwdApi.Query("currentLogin", currentLogin, "path", path));
        }

        public static Task<bool> MoveDirectory(string server, string sessionId, string sourcePath, string destPath)
        {
            return MwdApi.GetAsync<bool>(server, "folder", "MoveDirectory", MwdApi.Query("sessionId", sessionId, "sourcePath", sourcePath, "destPath", destPath));
        }

        public static Task<bool> MoveDirectoryWin(string server, string currentLogin, string sourcePath, string destPath)
        {
            return MwdApi.GetAsync<bool>(server, "folder", "MoveDirectoryWin", MwdApi.Query("currentLogin", currentLogin, "sourcePath", sourcePath, "destPath", destPath));
        }

        /// <summary>
        /// Result true when the folder exists for this user; a failure gives Success false with the
        /// server's error text.
        /// </summary>
        public static Task<OperationResult<bool>> IsDirectoryAccessible(string server, string sessionId, string folderPath)
        {
            // The server expects the parameter under the name folderPath, not path.
            return Accessible(server, "IsDirectoryAccessible", MwdApi.Query("sessionId", sessionId, "folderPath", folderPath));
        }

        public static Task<OperationResult<bool>> IsDirectoryAccessibleWin(string server, string currentLogin, string folderPath)
        {
            return Accessible(server, "IsDirectoryAccessibleWin", MwdApi.Query("currentLogin", currentLogin, "folderPath", folderPath));
        }

        /// <summary>
        /// Both accessibility checks share this. The server's bool becomes Result with Success
        /// true. Any exception gives Result false with Success false, so a missing folder and a
        /// failed call both carry false in Result and differ only in Success.
        /// </summary>
        private static async Task<OperationResult<bool>> Accessible(string server, string action, System.Collections.Specialized.NameValueCollection query)
        {
            try
            {
                return new OperationResult<bool>(await MwdApi.GetAsync<bool>(server, "folder", action, query).ConfigureAwait(false), string.Empty, true);
            }
            catch (Exception ex)
            {
                return new OperationResult<bool>(false, ex.Message, false);
            }
        }
    }
}
