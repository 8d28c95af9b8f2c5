using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlviZa.IOServiceBLL.Types;
using SoldaTo.Client.Windows.Desktop.ElleVio.Utilities;

namespace AlviZa.IOServiceBLL.Services
{
    /// <summary>
    /// Drive paths ("\dir\file", "\" the root) and what the drive remembers about them: files the
    /// server lacks, files created here and not yet on the server, files moved only locally.
    /// Also maps a drive path to its local copy.
    /// </summary>
    public class PathService
    {
        private const char Separator = '\\';
        private static readonly string[] WindowsOSFiles = { "desktop.ini", "autorun.inf", "folder.jpg", "folder.gif", "$recycle.bin", "recycler", "system volume information" };
        private static readonly string[] ThumbnailFiles = { "thumbs.db", "ehthumbs.db", "ehthumbs_vista.db" };

        private readonly IOServiceConfiguration _configuration;
        private readonly ConcurrentDictionary<string, byte> _filesNotFound = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, byte> _newFiles = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, byte> _locallyMovedFiles = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        public PathService(IOServiceConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void AddFileNotFound(string path) => _filesNotFound[path] = 0;
        public void RemoveFileNotFound(string path) => _filesNotFound.TryRemove(path, out _);
        public void RemoveAllFileNotFound() => _filesNotFound.Clear();
        public bool IsFileNotFound(string path) => _filesNotFound.ContainsKey(path);
        /// <summary>A copy, so callers may remove entries while going through it.</summary>
        public List<string> GetFilesNotFound() => _filesNotFound.Keys.ToList();

        public void AddNewFile(string path) => _newFiles[path] = 0;
        public void RemoveNewFile(string path) => _newFiles.TryRemove(path, out _);
        public bool IsNewFile(string path) => _newFiles.ContainsKey(path);

        public void AddLocallyMovedFile(string path) => _locallyMovedFiles[path] = 0;
        public void RemoveLocallyMovedFile(string path) => _locallyMovedFiles.TryRemove(path, out _);
        public bool IsFileMovedLocally(string path) => _locallyMovedFiles.ContainsKey(path);

        /// <summary>Files Windows itself looks for or keeps in a folder.</summary>
        public bool IsWindowsOSFile(string path)
        {
            return WindowsOSFiles.Contains(ExtractPathInfo(path).FileName.ToLowerInvariant());
        }

        /// <summary>Windows' own files and thumbnail caches: kept on this machine, never sent to the server.</summary>
        public bool IsWindowsSystemFile(string path)
        {
            return IsWindowsOSFile(path) || ThumbnailFiles.Contains(ExtractPathInfo(path).FileName.ToLowerInvariant());
        }

        /// <summary>Temporary files applications write beside a document ("~$a.docx", "~WRD0001.tmp", "1A2B3C4D.tmp").</summary>
        public bool IsTempFile(string path)
        {
            string name = ExtractPathInfo(path).FileName;
            return name.StartsWith("~") || string.Equals(Path.GetExtension(name), ".tmp", StringComparison.OrdinalIgnoreCase);
        }

        public bool IsRoot(string path)
        {
            return string.IsNullOrEmpty(path) || path.Trim(Separator, '/').Length == 0;
        }

        /// <summary>The extension with its dot, lower-case (".docx").</summary>
        public string GetExtension(string path)
        {
            return Path.GetExtension(ExtractPathInfo(path).FileName).ToLowerInvariant();
        }

        /// <summary>The local copy of a drive path.</summary>
        public string GetFilePath(string path)
        {
            string relative = (path ?? "").Replace('/', Separator).Trim(Separator).Replace(Separator, Path.DirectorySeparatorChar);
            return relative.Length == 0 ? _configuration.CacheFolder : Path.Combine(_configuration.CacheFolder, relative);
        }

        public string Combine(string directoryPath, string name)
        {
            return (directoryPath ?? "").TrimEnd(Separator) + Separator + name;
        }

        public PathInfo ExtractPathInfo(string path)
        {
            string full = (path ?? "").Replace('/', Separator);
            if (full.Length > 1) full = full.TrimEnd(Separator);
            if (!full.StartsWith(Separator.ToString())) full = Separator + full;
            int last = full.LastIndexOf(Separator);
            return new PathInfo
            {
                FullPath = full,
                DirectoryPath = last <= 0 ? Separator.ToString() : full.Substring(0, last),
                FileName = full.Substring(last + 1)
            };
        }

        public static bool IsOfficeFile(string path)
        {
            return MwdConstants.OfficeFileExtensions.Contains(Path.GetExtension(path ?? "").ToLowerInvariant());
        }

        public static bool IsPdfFile(string path)
        {
            return string.Equals(Path.GetExtension(path ?? ""), ".pdf", StringComparison.OrdinalIgnoreCase);
        }
    }
}
