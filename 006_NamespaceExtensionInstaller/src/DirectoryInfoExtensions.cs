/*
 * Deletes the top-level files of a folder whose names are not on a keep list. A failed delete is
 * logged and skipped instead of stopping the loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace NamespaceExtensionInstaller
{
    public static class DirectoryInfoExtensions
    {
        public static void DeleteAllFilesExcept(this DirectoryInfo directoryInfo, string[] fileNames)
        {
            directoryInfo.EnumerateFiles()
                .ToList()
                .ForEach(fi =>
                {
                    // The match is on the bare file name and ignores case, so with the keep list
                    // {"a.zip"} a file named A.ZIP survives. ToList above takes a snapshot of the
                    // listing before any file is deleted.
                    if (!fileNames.Exists(Path.GetFileName(fi.FullName)))
                    {
                        try
                        {
                            File.Delete(fi.FullName);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"DeleteAllFilesExcept, can't delete {fi.FullName}, {ex}");
                        }
                    }
                });
        }
    }
}
