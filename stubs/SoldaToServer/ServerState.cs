// Stand-in for the SoldaTo file server (not the real product): the state the routes share (paths
// of the root folder, locks, uploads in progress, share links, one-time passwords) and the
// file-entry answer.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SoldaTo.Stubs.Server
{
    public class ServerState
    {
        public FileServer Server { get; }
        /// <summary>Locks by local path.</summary>
        public readonly ConcurrentDictionary<string, FileLockInfo> Locks = new ConcurrentDictionary<string, FileLockInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Attributes set by the client, by local path (the disk keeps only some of them).</summary>
        public readonly ConcurrentDictionary<string, FileAttributes> Attributes = new ConcurrentDictionary<string, FileAttributes>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Files blocked from reading (BlockFile), by local path.</summary>
        public readonly ConcurrentDictionary<string, bool> Blocked = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Direct uploads by the token of their link.</summary>
        public readonly ConcurrentDictionary<string, Upload> UploadLinks = new ConcurrentDictionary<string, Upload>();
        /// <summary>One-time passwords and the session each was made for.</summary>
        public readonly ConcurrentDictionary<string, string> OneTimePasswords = new ConcurrentDictionary<string, string>();
        /// <summary>Public share links by token.</summary>
        public readonly ConcurrentDictionary<string, ShareLink> ShareLinks = new ConcurrentDictionary<string, ShareLink>();

        public ServerState(FileServer server)
        {
            Server = server;
        }

        public ServerSettings Settings => Server.Settings;

        /// <summary>The share-relative path ("Share/dir/file", "" for the root) of a server path.</summary>
        public static string Relative(string serverPath)
        {
            var parts = (serverPath ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (parts.Count > 0 && (parts[0].Equals("dav", StringComparison.OrdinalIgnoreCase) || parts[0].Equals("dav2", StringComparison.OrdinalIgnoreCase)))
            {
                parts.RemoveAt(0);
            }
            if (parts.Any(p => p == ".." || p == "."))
            {
                throw new ServerError("Access to the path '" + serverPath + "' is denied.");
            }
            return string.Join("/", parts);
        }

        /// <summary>The file or folder on disk for a server path.</summary>
        public string Local(string serverPath)
        {
            string relative = Relative(serverPath);
            return relative.Length == 0 ? Server.RootFolder : Path.Combine(Server.RootFolder, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>The server path ("Share/dir/file") of a local path under the root.</summary>
        public string ServerPath(string local)
        {
            return local.Length <= Server.RootFolder.Length ? "" : local.Substring(Server.RootFolder.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
        }

        /// <summary>The local path of a file or folder inside a share, for a call by a signed-in user.</summary>
        public string InShare(Call c, string name = "path")
        {
            c.Caller();
            RequireInShare(c[name]);
            return Local(c[name]);
        }

        /// <summary>Throws when a share-relative path is not below a share (the root itself or a share folder).</summary>
        public static void RequireInShare(string serverPath)
        {
            if (!Relative(serverPath).Contains("/"))
            {
                throw new ServerError("UserIsNotAuthorizedToPerformTheOperationException: '" + serverPath + "' is not inside a share.");
            }
        }

        /// <summary>Throws when a blocked (or not allowed) file type would be created.</summary>
        public void RequireAllowedType(string name)
        {
            string ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
            bool listed(string[] types) => types.Any(t => t.TrimStart('*', '.').ToLowerInvariant() == ext);
            if (listed(Settings.BlockedFileTypes) || (Settings.AllowedFileTypes.Length > 0 && !listed(Settings.AllowedFileTypes)))
            {
                throw new ServerError("UserIsNotAuthorizedToPerformTheOperationException: the file type of '" + Path.GetFileName(name) + "' is blocked.");
            }
        }

        /// <summary>Throws when another session holds the lock of the file.</summary>
        public void RequireNotLockedByOther(string local, string sessionId)
        {
            if (Locks.TryGetValue(local, out var info) && info.SessionId != sessionId)
            {
                throw new ServerError("The file '" + Path.GetFileName(local) + "' is locked by " + info.UserName + ".");
            }
        }

        /// <summary>Throws when a file would pass the size limit.</summary>
        public void RequireSize(long length)
        {
            if (Settings.MapDriveClientFileSizeLimit >= 0 && length > Settings.MapDriveClientFileSizeLimit * 1024 * 1024)
            {
                throw new ServerError("The file exceeds the size limit of " + Settings.MapDriveClientFileSizeLimit + " MB.");
            }
        }

        /// <summary>The file-entry answer for a local path; Exists false when nothing is there.</summary>
        public FileEntry Entry(string local)
        {
            string serverPath = ServerPath(local);
            bool isFolder = Directory.Exists(local);
            bool isFile = !isFolder && File.Exists(local);
            var entry = new FileEntry
            {
                Name = serverPath.Length == 0 ? "" : Path.GetFileName(local),
                FullName = serverPath.Length == 0 ? "dav" : "dav/" + serverPath,
                Extension = isFolder ? "" : Path.GetExtension(local),
                FullPathReal = Uri.EscapeDataString(local),
                IsFolder = isFolder,
                IsFile = isFile,
                Exists = isFolder || isFile,
            };
            if (entry.Exists)
            {
                FileSystemInfo info = isFolder ? new DirectoryInfo(local) : (FileSystemInfo)new FileInfo(local);
                entry.Length = isFile ? ((FileInfo)info).Length : 0;
                entry.Attributes = Attributes.TryGetValue(local, out var attributes) ? attributes : info.Attributes;
                entry.CreationTimeUtc = info.CreationTimeUtc;
                entry.LastWriteTimeUtc = info.LastWriteTimeUtc;
                entry.LastAccessTimeUtc = info.LastAccessTimeUtc;
                entry.IsLocked = Locks.ContainsKey(local);
                entry.DownloadDisabled = Blocked.ContainsKey(local);
                entry.CanCreateUploadSession = isFile && Settings.SupportsDirectUploads;
            }
            var share = ShareOf(serverPath);
            entry.ProviderType = share?.ProviderType ?? "";
            entry.IsStorageApi = share?.IsStorageApi ?? false;
            entry.IsSMB = entry.ProviderType == "SMB";
            return entry;
        }

        /// <summary>The settings of the share a server path is in; null outside the shares.</summary>
        public ShareSettings ShareOf(string serverPath)
        {
            return Settings.Shares.FirstOrDefault(s => string.Equals(s.SharePath, Relative(serverPath).Split('/')[0], StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Moves a lock, set attributes and a block along with a moved file or folder.</summary>
        public void Moved(string oldLocal, string newLocal)
        {
            foreach (var key in Locks.Keys.Concat(Attributes.Keys).Concat(Blocked.Keys).Distinct().Where(k => k == oldLocal || k.StartsWith(oldLocal + Path.DirectorySeparatorChar)).ToList())
            {
                string moved = newLocal + key.Substring(oldLocal.Length);
                if (Locks.TryRemove(key, out var info)) Locks[moved] = info;
                if (Attributes.TryRemove(key, out var attributes)) Attributes[moved] = attributes;
                if (Blocked.TryRemove(key, out var blocked)) Blocked[moved] = blocked;
            }
        }
    }

    /// <summary>Who holds the lock of a file.</summary>
    public class FileLockInfo
    {
        public string SessionId;
        public string UserName;
        public string Owner;
        public bool CoEdit;
    }

    /// <summary>The file-entry answer (file-info JSON the client reads).</summary>
    public class FileEntry
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Extension { get; set; }
        public string FullPathReal { get; set; }
        public long Length { get; set; }
        public FileAttributes Attributes { get; set; }
        public DateTime CreationTimeUtc { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
        public DateTime LastAccessTimeUtc { get; set; }
        public bool IsFolder { get; set; }
        public bool IsFile { get; set; }
        public bool Exists { get; set; }
        public bool IsLocked { get; set; }
        public bool OfficeFileOpenedDirectly { get; set; }
        public bool PdfFileOpenedDirectly { get; set; }
        public string WopiEditUrl { get; set; }
        public string XmlLocks { get; set; } = "";
        public string XmlProperties { get; set; } = "";
        public string ProviderType { get; set; }
        public bool PublicSharingDisabled { get; set; }
        public bool IsSMB { get; set; }
        public bool IsOneDrive { get; set; }
        public bool IsSharePoint { get; set; }
        public bool IsAzureFileShare { get; set; }
        public bool IsAzureBlob { get; set; }
        public bool IsAzureDataLake { get; set; }
        public bool DownloadDisabled { get; set; }
        public bool CanCreateUploadSession { get; set; }
        public bool IsStorageApi { get; set; }
    }
}
