/*
 * Works on the local cache folders of a drive: each method maps the drive path through
 * PathService.GetFilePath and acts on the result with System.IO. Deleting or moving a folder that
 * is missing does nothing.
 */
using System.IO;

namespace AlviZa.IOServiceBLL.Services
{
    /// <summary>The local folders of the drive, addressed by drive path.</summary>
    public class DirectoryService
    {
        private readonly PathService _pathService;

        public DirectoryService(PathService pathService)
        {
            _pathService = pathService;
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(_pathService.GetFilePath(path));
        }

        public void DeleteDirectory(string path)
        {
            string localPath = _pathService.GetFilePath(path);
            if (Directory.Exists(localPath)) Directory.Delete(localPath, true);
        }

        public void MoveDirectory(string oldPath, string newPath)
        {
            string source = _pathService.GetFilePath(oldPath);
            if (!Directory.Exists(source)) return;
            string target = _pathService.GetFilePath(newPath);
            // A folder already at the target is deleted with all its contents, so a move replaces
            // it.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            // The target's parent is created first, since Directory.Move needs it to exist.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            Directory.Move(source, target);
        }

        public bool Exists(string path)
        {
            return Directory.Exists(_pathService.GetFilePath(path));
        }

        /// <summary>Empties a folder: its files, and with recursive its sub-folders too.</summary>
        public void DeleteContents(string path, bool recursive)
        {
            var folder = new DirectoryInfo(_pathService.GetFilePath(path));
            // The folder itself stays; without recursive its sub-folders stay too.
            if (!folder.Exists) return;
            foreach (var file in folder.GetFiles()) file.Delete();
            if (!recursive) return;
            foreach (var child in folder.GetDirectories()) child.Delete(true);
        }
    }
}
