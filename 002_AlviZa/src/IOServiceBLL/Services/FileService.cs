/*
 * Works on the local cached files of a drive, with each drive path mapped to a local path by
 * PathService. Entry lookups treat a missing file as an empty entry rather than as an error. Moves
 * replace whatever is at the target. AppendThumbsDbIfPresent merges the folder's local Thumbs.db
 * into a listing that came from the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlviZa.VirtualDriveBLL.Types;

namespace AlviZa.IOServiceBLL.Services
{
    /// <summary>The local copies of the drive's files, addressed by drive path.</summary>
    public class FileService
    {
        private const string ThumbsDb = "Thumbs.db";
        private readonly PathService _pathService;

        public FileService(PathService pathService)
        {
            _pathService = pathService;
        }

        public Stream OpenOrCreateFile(string path, FileAccess access)
        {
            string localPath = _pathService.GetFilePath(path);
            // Parent folders are created, so a file deep in the drive can be opened before its
            // folders are cached.
            Directory.CreateDirectory(Path.GetDirectoryName(localPath));
            // The share mode lets other handles read, write and delete the file while this stream
            // is open.
            return new FileStream(localPath, FileMode.OpenOrCreate, access, FileShare.ReadWrite | FileShare.Delete);
        }

        public FileInfo GetFileInfo(string path)
        {
            return new FileInfo(_pathService.GetFilePath(path));
        }

        /// <summary>The local copy as a drive entry; Exists is false when there is none.</summary>
        public VirtualFileSystemInfo GetVirtualFileSystemInfo(string path)
        {
            string localPath = _pathService.GetFilePath(path);
            var pathInfo = _pathService.ExtractPathInfo(path);
            // A folder is checked first, so a path naming a folder yields a folder entry;
            // otherwise a file entry is used, which may not exist.
            FileSystemInfo local = Directory.Exists(localPath) ? new DirectoryInfo(localPath) : (FileSystemInfo)new FileInfo(localPath);
            if (!local.Exists)
            {
                return VirtualFileSystemInfo.CreateEmptyVirtualFileSystemInfo(path);
            }

            return new VirtualFileSystemInfo
            {
                Name = pathInfo.FileName,
                FullName = pathInfo.FullPath,
                Extension = local.Extension,
                Exists = true,
                IsFolder = local is DirectoryInfo,
                Length = (local as FileInfo)?.Length ?? 0,
                Attributes = local.Attributes,
                CreationTimeUtc = local.CreationTimeUtc,
                LastWriteTimeUtc = local.LastWriteTimeUtc,
                LastRefreshTimeUtc = DateTime.UtcNow
            };
        }

        public void DeleteFile(string path)
        {
            File.Delete(_pathService.GetFilePath(path));
        }

        public void MoveFile(string oldPath, string newPath)
        {
            string source = _pathService.GetFilePath(oldPath);
            if (!File.Exists(source)) return;
            string target = _pathService.GetFilePath(newPath);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Anything already at the target is deleted, so File.Move does not fail on it.
            File.Delete(target);
            File.Move(source, target);
        }

        public void SetFileAttributes(string path, int attributes)
        {
            string localPath = _pathService.GetFilePath(path);
            // Acts only on files; a folder or a missing path is left as is.
            if (File.Exists(localPath))
            {
                File.SetAttributes(localPath, (FileAttributes)attributes);
            }
        }

        /// <summary>
        /// Adds the folder's local Thumbs.db, which never goes to the server, to a listing from the
        /// server. The folder is the parent of the entries' server path ("dav/Share/dir/x"), taken
        /// below the share.
        /// </summary>
        public void AppendThumbsDbIfPresent(List<VirtualFileSystemInfo> fileSystemInfos)
        {
            // The first entry with a path stands for the folder; all entries are taken to share
            // one folder.
            string fullName = fileSystemInfos?.FirstOrDefault(x => !string.IsNullOrEmpty(x?.FullName))?.FullName;
            // Nothing is added to an empty listing or to one that already has a Thumbs.db, so no
            // duplicate appears.
            if (fullName == null || fileSystemInfos.Any(x => string.Equals(x?.Name, ThumbsDb, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            var segments = fullName.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // The leading dav segment is dropped here, and the share is skipped next.
            if (segments.Count > 0 && segments[0].StartsWith("dav", StringComparison.OrdinalIgnoreCase)) segments.RemoveAt(0);
            if (segments.Count < 2) return;
            // Example: dav/Share/dir/x gives the segments Share, dir and x; skipping the share and
            // the entry's own name leaves dir, so the folder is \dir. For dav/Share/x nothing is
            // left and the folder is the root \.
            string folder = "\\" + string.Join("\\", segments.Skip(1).Take(segments.Count - 2));
            var thumbs = GetVirtualFileSystemInfo(_pathService.Combine(folder, ThumbsDb));
            // Only a Thumbs.db that exists locally is added.
            if (thumbs.Exists)
            {
                fileSystemInfos.Add(thumbs);
            }
        }
    }
}
