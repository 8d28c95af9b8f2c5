/*
 * Wraps each file action of the server API in one static method that builds the query and hands it
 * to MwdApi with the controller file. Most methods come in pairs. The first of each pair sends the
 * session id. The Win variant sends currentLogin, and for reads, locks and WriteFile2Win it sends
 * the session id too. Newer actions that answer a FileSystemInfoEx (CreateFile2, MoveFile2,
 * WriteFile3) sit beside older ones that answer only a bool. Nothing here keeps state except the
 * SupportsOneDriveSharePointShares flag, which this class never reads.
 */
using SoldaTo.Client.Windows.Desktop.Models;
using SoldaTo.Client.Windows.Desktop.Models.ShareLinkMapperVM;
using System.IO;
using System.Threading.Tasks;

namespace AlviZa.MwdServerBLL
{
    /// <summary>
    /// File calls (api/v1/file/...), one request each: the session variant takes the session id,
    /// the ...Win variant the Windows login (DOMAIN\user) of the current user. Writes send the
    /// bytes as the request body.
    /// </summary>
    public static class File
    {
        /// <summary>
        /// Whether the server serves OneDrive and SharePoint shares (from 6.4.0.69); set by the
        /// client when it learns the server's version.
        /// </summary>
        public static bool SupportsOneDriveSharePointShares { get; set; }

        /// <summary>
        /// A range of the file. With the new lock API (ReadFile2) the read takes no lock.
        /// </summary>
        public static Task<byte[]> ReadFile(string server, string sessionId, string path, long startIndex, int count, bool supportsNewLockAPI)
        {
            // The range is count bytes from startIndex: startIndex 4096 and count 1024 ask for
            // bytes 4096 to 5119. Because count is an int, one call asks for at most int.MaxValue
            // bytes.
            return supportsNewLockAPI
                ? MwdApi.GetAsync<byte[]>(server, "file", "ReadFile2", MwdApi.Query("sessionId", sessionId, "path", path, "startIndex", startIndex, "count", count, "lockFile", false))
                : MwdApi.GetAsync<byte[]>(server, "file", "ReadFile", MwdApi.Query("sessionId", sessionId, "path", path, "startIndex", startIndex, "count", count));
        }

        public static Task<byte[]> ReadFileWin(string server, string sessionId, string currentLogin, string path, long startIndex, int count, bool supportsNewLockAPI)
        {
            // Sends the session id as well as the Windows login; the flag picks the action just as
            // in ReadFile.
            return supportsNewLockAPI
                ? MwdApi.GetAsync<byte[]>(server, "file", "ReadFile2Win", MwdApi.Query("sessionId", sessionId, "currentLogin", currentLogin, "path", path, "startIndex", startIndex, "count", count, "lockFile", false))
                : MwdApi.GetAsync<byte[]>(server, "file", "ReadFileWin", MwdApi.Query("sessionId", sessionId, "currentLogin", currentLogin, "path", path, "startIndex", startIndex, "count", count));
        }

        public static ShareLinkSettingsMapperVM GetPublicShareLinkSettings(string server, string sessionId, string path)
        {
            // Blocks until the settings arrive; SharePublicly is the only other synchronous call
            // here.
            return MwdApi.Get<ShareLinkSettingsMapperVM>(server, "file", "GetPublicShareLinkSettings", MwdApi.Query("sessionId", sessionId, "path", path));
        }

        /// <summary>
        /// Makes a public link to the file and answers it; 0 days or downloads = no limit.
        /// </summary>
        public static string SharePublicly(string server, string sessionId, string path, bool allowUpload, bool allowDownload, bool allowEdit, string password, int expiresAfterDays, int maxDownloads)
        {
            // All link options travel as query parameters of one GET call, and the answer string
            // is the link.
            return MwdApi.Get<string>(server, "file", "SharePublicly", MwdApi.Query("sessionId", sessionId, "path", path, "allowUpload", allowUpload, "allowDownload", allowDownload,
                "allowEdit", allowEdit, "password", password, "expiresAfterDays", expiresAfterDays, "maxDownloads", maxDownloads));
        }

        /// <summary>
        /// A copy of the file under the destination path, on the server.
        /// </summary>
        public static Task SaveCopy(string server, string sessionId, string path, string destination)
        {
            // The returned task carries the bool answer but is typed Task, so callers see only
            // completion or failure.
            return MwdApi.GetAsync<bool>(server, "file", "SaveCopy", MwdApi.Query("sessionId", sessionId, "path", path, "destination", destination));
        }

        public static Task<bool> CreateFile(string server, string sessionId, string path)
        {
            // Answers only a bool; CreateFile2 takes the same path and answers a FileSystemInfoEx
            // instead.
            return MwdApi.GetAsync<bool>(server, "file", "CreateFile", MwdApi.Query("sessionId", sessionId, "path", path));
        }

        public static Task<bool> CreateFileWin(string server, string currentLogin, string path)
        {
            // Identified by the Windows login alone; no session id is sent, as with the other
            // create, delete, move and attribute Win calls.
            return MwdApi.GetAsync<bool>(server, "file", "CreateFileWin", MwdApi.Query("currentLogin", currentLogin, "path", path));
        }

        /// <summary>
        /// A new empty Office file of the extension in the folder `path`; answers its server path.
        /// </summary>
        public static Task<string> CreateOfficeFile(string server, string sessionId, string path, string ext)
        {
            return MwdApi.GetAsync<string>(server, "file", "CreateOfficeFile", MwdApi.Query("sessionId", sessionId, "path", path, "ext", ext));
        }

        public static Task<string> CreateOfficeFileWin(string server, string currentLogin, string path, string ext)
        {
            return MwdApi.GetAsync<string>(server, "file", "CreateOfficeFileWin", MwdApi.Query("currentLogin", currentLogin, "path", path, "ext", ext));
        }

        public static Task<FileSystemInfoEx> CreateFile2(string server, string sessionId, string path)
        {
            // Same query as CreateFile under the CreateFile2 action, answered as the file's entry.
            return MwdApi.GetAsync<FileSystemInfoEx>(server, "file", "CreateFile2", MwdApi.Query("sessionId", sessionId, "path", path));
        }

        public static Task<FileSystemInfoEx> CreateFile2Win(string server, string currentLogin, string path)
        {
            return MwdApi.GetAsync<FileSystemInfoEx>(server, "file", "CreateFile2Win", MwdApi.Query("currentLogin", currentLogin, "path", path));
        }

        public static Task<bool> BlockFile(string server, string sessionId, string filePath)
        {
            // The query key here is filePath rather than path.
            return MwdApi.GetAsync<bool>(server, "file", "BlockFile", MwdApi.Query("sessionId", sessionId, "filePath", filePath));
        }

        public static Task<bool> BlockFileWin(string server, string currentLogin, string filePath)
        {
            return MwdApi.GetAsync<bool>(server, "file", "BlockFileWin", MwdApi.Query("currentLogin", currentLogin, "filePath", filePath));
        }

        public static Task<bool> SetFileLength(string server, string sessionId, string path, long totalLength)
        {
            // The method's name differs from the server action, SetLength, and the value goes
            // under the key length.
            return MwdApi.GetAsync<bool>(server, "file", "SetLength", MwdApi.Query("sessionId", sessionId, "path", path, "length", totalLength));
        }

        public static Task<bool> SetFileLengthWin(string server, string currentLogin, string path, long totalLength)
        {
            return MwdApi.GetAsync<bool>(server, "file", "SetLengthWin", MwdApi.Query("currentLogin", currentLogin, "path", path, "length", totalLength));
        }

        /// <summary>
        /// Writes the bytes at startIndex of a file that ends up totalLength long.
        /// </summary>
        public static Task<bool> WriteFile(string server, string sessionId, string path, long startIndex, long totalLength, byte[] content, bool multipleCalls)
        {
            // Example: ten bytes at startIndex 100 with totalLength 110 write the file's last ten
            // bytes. The bytes are the POST body, everything else goes in the query, and
            // multipleCalls is passed through as given.
            return MwdApi.PostAsync<bool>(server, "file", "WriteFile", MwdApi.Query("sessionId", sessionId, "path", path, "startIndex", startIndex, "totalLength", totalLength, "multipleCalls", multipleCalls), content);
        }

        public static Task<bool> WriteFileWin(string server, string currentLogin, string path, long startIndex, long totalLength, byte[] content, bool multipleCalls)
        {
            // Same as WriteFile, with the Windows login in place of the session id.
            return MwdApi.PostAsync<bool>(server, "file", "WriteFileWin", MwdApi.Query("currentLogin", currentLogin, "path", path, "startIndex", startIndex, "totalLength", totalLength, "multipleCalls", multipleCalls), content);
        }

        /// <summary>
        /// Writes the bytes and answers the file's entry: WriteFile3 from server 5.4.1.3, WriteFile2
        /// before.
        /// </summary>
        public static Task<FileSystemInfoEx> WriteFile3(string server, string sessionId, string path, long startIndex, long totalLength, byte[] content, bool supportsWriteFile3API)
        {
            // The flag only picks the action; both send the same query, without multipleCalls.
            return MwdApi.PostAsync<FileSystemInfoEx>(server, "file", supportsWriteFile3API ? "WriteFile3" : "WriteFile2",
                MwdApi.Query("sessionId", sessionId, "path", path, "startIndex", startIndex, "totalLength", totalLength), content);
        }

        public static Task<FileSystemInfoEx> WriteFile2Win(string server, string sessionId, string currentLogin, string path, long startIndex, long totalLength, byte[] content, bool multipleCalls, bool supportsWriteFile3API)
        {
            // Unlike WriteFile3, this sends the session id, the Windows login and multipleCalls;
            // it picks its action from the flag the same way.
            return MwdApi.PostAsync<FileSystemInfoEx>(server, "file", supportsWriteFile3API ? "WriteFile3Win" : "WriteFile2Win",
                MwdApi.Query("sessionId", sessionId, "currentLogin", currentLogin, "path", path, "startIndex", startIndex, "totalLength", totalLength, "multipleCalls", multipleCalls), content);
        }

        public static Task<bool> DeleteFile(string server, string sessionId, string path)
        {
            // Answers a bool; deletes go through GET like every call here except the writes.
            return MwdApi.GetAsync<bool>(server, "file", "DeleteFile", MwdApi.Query("sessionId", sessionId, "path", path));
        }

        public static Task<bool> DeleteFileWin(string server, string currentLogin, string path)
        {
            return MwdApi.GetAsync<bool>(server, "file", "DeleteFileWin", MwdApi.Query("currentLogin", currentLogin, "path", path));
        }

        /// <summary>
        /// The file's entry; Exists false when there is no such file.
        /// </summary>
        public static Task<FileSystemInfoEx> GetFileInfo(string server, string sessionId, string path)
        {
            return MwdApi.GetAsync<FileSystemInfoEx>(server, "file", "GetFileInfo", MwdApi.Query("sessionId", sessionId, "path", path));
        }

        public static Task<FileSystemInfoEx> GetFileInfoWin(string server, string currentLogin, string path)
        {
            // The same lookup by Windows login, with no session id.
            return MwdApi.GetAsync<FileSystemInfoEx>(server, "file", "GetFileInfoWin", MwdApi.Query("currentLogin", currentLogin, "path", path));
        }

        public static Task<bool> MoveFile(string server, string sessionId, string sourcePath, string destPath)
        {
            // Answers only a bool; MoveFile2 answers the entry at the destination instead.
            return MwdApi.GetAsync<bool>(server, "file", "MoveFile", MwdApi.Query("sessionId", sessionId, "sourcePath", sourcePath, "destPath", destPath));
        }

        public static Task<bool> MoveFileWin(string server, string currentLogin, string sourcePath, string destPath)
        {
            return MwdApi.GetAsync<bool>(server, "file", "MoveFileWin", MwdApi.Query("currentLogin", currentLogin, "sourcePath", sourcePath, "destPath", destPath));
        }

        /// <summary>
        /// Moves the file and answers the entry at the destination.
        /// </summary>
        public static Task<FileSystemInfoEx> MoveFile2(string server, string sessionId, string sourcePath, string destPath)
        {
            return MwdApi.GetAsync<FileSystemInfoEx>(server, "file", "MoveFile2", MwdApi.Query("sessionId", sessionId, "sourcePath", sourcePath, "destPath", destPath));
        }

        public static Task<FileSystemInfoEx> MoveFile2Win(string server, string currentLogin, string sourcePath, string destPath)
        {
            return MwdApi.GetAsync<FileSystemInfoEx>(server, "file", "MoveFile2Win", MwdApi.Query("currentLogin", currentLogin, "sourcePath", sourcePath, "destPath", destPath));
        }

        public static Task<bool> SetFileAttributes(string server, string sessionId, string path, FileAttributes fileAttributes)
        {
            // The attributes go as their integer value: ReadOnly with Hidden sends 3, since
            // ReadOnly is 1 and Hidden is 2.
            return MwdApi.GetAsync<bool>(server, "file", "SetFileAttributes", MwdApi.Query("sessionId", sessionId, "path", path, "fileAttributes", (int)fileAttributes));
        }

        public static Task<bool> SetFileAttributesWin(string server, string currentLogin, string path, FileAttributes fileAttributes)
        {
            return MwdApi.GetAsync<bool>(server, "file", "SetFileAttributesWin", MwdApi.Query("currentLogin", currentLogin, "path", path, "fileAttributes", (int)fileAttributes));
        }

        public static Task<bool> LockFile(string server, string sessionId, string path)
        {
            // LockFile, UnlockFile and IsLocked share one query shape, session id and path, and
            // each answers a bool.
            return MwdApi.GetAsync<bool>(server, "file", "LockFile", MwdApi.Query("sessionId", sessionId, "path", path));
        }

        public static Task<bool> LockFileWin(string server, string sessionId, string currentLogin, string path)
        {
            // The lock actions' Win variants send both the session id and the Windows login,
            // unlike the create, delete and move ones.
            return MwdApi.GetAsync<bool>(server, "file", "LockFileWin", MwdApi.Query("sessionId", sessionId, "currentLogin", currentLogin, "path", path));
        }

        public static Task<bool> UnlockFile(string server, string sessionId, string path)
        {
            return MwdApi.GetAsync<bool>(server, "file", "UnlockFile", MwdApi.Query("sessionId", sessionId, "path", path));
        }

        public static Task<bool> UnlockFileWin(string server, string sessionId, string currentLogin, string path)
        {
            return MwdApi.GetAsync<bool>(server, "file", "UnlockFileWin", MwdApi.Query("sessionId", sessionId, "currentLogin", currentLogin, "path", path));
        }

        public static Task<bool> IsLocked(string server, string sessionId, string path)
        {
            // Answers the server's bool for the file's lock state.
            return MwdApi.GetAsync<bool>(server, "file", "IsLocked", MwdApi.Query("sessionId", sessionId, "path", path));
        }

        public static Task<bool> IsLockedWin(string server, string sessionId, string currentLogin, string path)
        {
            return MwdApi.GetAsync<bool>(server, "file", "IsLockedWin", MwdApi.Query("sessionId", sessionId, "currentLogin", currentLogin, "path", path));
        }
    }
}
