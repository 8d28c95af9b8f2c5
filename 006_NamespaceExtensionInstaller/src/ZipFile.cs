/*
 * Checks that a path is an existing .zip file and unpacks it into a folder. Before unpacking, it
 * deletes that folder's top-level files except the archive itself and the running program. The
 * class name hides the framework's ZipFile, hence the fully qualified call that does the
 * extraction.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace NamespaceExtensionInstaller
{
    internal class ZipFile
    {
        private string _zipFilePath;
        private ZipFile(string zipFilePath)
        {
            _zipFilePath = zipFilePath;
        }

        internal bool ExtractTo(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
            {
                throw new ArgumentException("Directory does not exists", nameof(directoryPath));
            }

            // Old files are deleted first because this ExtractToDirectory overload throws when a
            // target file already exists. Subfolders are not cleared.
            new DirectoryInfo(directoryPath).DeleteAllFilesExcept(new string[]
                    {
                        Path.GetFileName(_zipFilePath),
                        Path.GetFileName(Assembly.GetEntryAssembly().Location)
                    });

            System.IO.Compression.ZipFile.ExtractToDirectory(_zipFilePath, directoryPath);
            return true;
        }

        public static ZipFile Create(string zipFilePath)
        {
            // The extension check ignores case, so .ZIP passes. A missing file is rejected next,
            // and both failures throw ArgumentException.
            if (!Path.GetExtension(zipFilePath).ToLower().Equals(".zip"))
            {
                throw new ArgumentException("The provided file is not a valid zip file", nameof(zipFilePath));
            }

            if (!File.Exists(zipFilePath))
            {
                throw new ArgumentException("The provided file doesn't exists", nameof(zipFilePath));
            }
            return new ZipFile(zipFilePath);
        }
    }
}
