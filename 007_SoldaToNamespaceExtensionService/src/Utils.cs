/*
 * Holds helpers shared by the extension: string exchange through a named memory-mapped region
 * "SoldaTo DLP", a byte-to-megabyte conversion, and the type and size rules that mark a file as
 * blocked under the server configuration. The region holds one length-prefixed string written by
 * BinaryWriter and read back by BinaryReader; clearing stores an empty string. IsFileBlocked
 * combines the three file rules using the configuration cached by the API client.
 */
using System;
using System.Linq;

using System.IO;
using System.IO.MemoryMappedFiles;
using AlviZa.MwdServerBLL;
using SoldaTo.NamespaceExtension.Services.FileSystemModel;

namespace SoldaTo.NamespaceExtension.Services
{
    public static class Utils
    {
        public static void ClearMemoryMappedFile()
        {
            try
            {
                using (var mmf = MemoryMappedFile.OpenExisting("SoldaTo DLP"))
                using (var stream = mmf.CreateViewStream())
                using (var binaryWriter = new BinaryWriter(stream))
                {
                    // An empty string is stored as a zero length prefix, so a later read returns
                    // an empty string rather than null.
                    binaryWriter.Write("");
                }
            }
            catch (Exception)
            {
            }
        }

        public static void WriteToMemoryMappedFile(string val)
        {
            try
            {
                // When this call creates the region it has 100 bytes, so a value whose length
                // prefix and UTF-8 bytes exceed that fails and, like any error here, is ignored.
                using (var stream = MemoryMappedFile.CreateOrOpen("SoldaTo DLP", 100).CreateViewStream())
                using (var binaryWriter = new BinaryWriter(stream))
                {
                    binaryWriter.Write(val);
                }
            }
            catch (Exception)
            {
            }
        }
        public static string ReadLoginInfoFromMemoryMappedFile()
        {
            try
            {
                using (var mmf = MemoryMappedFile.OpenExisting("SoldaTo DLP"))
                using (var stream = mmf.CreateViewStream())
                using (var binaryWriter = new BinaryReader(stream))
                {
                    return binaryWriter.ReadString();
                }
            }
            catch (FileNotFoundException)
            {
                // Null means no region exists yet; other errors are not caught.
                return null;
            }

        }

        public static double ConvertFileSizeFromBytesToMegaBytes(long fileSize)
        {
            // 1048576 is 1024 × 1024, so 5,242,880 bytes give 5.0.
            double mb = Convert.ToDouble(1048576);

            return fileSize / mb;
        }

        public static bool IsFileBlockedBySizeLimits(MwdServerConfig2 serverConfig, FileSystemItem file)
        {
            if (file == null)
            {
                return false;
            }

            var fileSizeMb = ConvertFileSizeFromBytesToMegaBytes(file.Info.Length);

            // A limit of zero or less is off; a file is blocked only when strictly larger than an
            // active limit, so 12.5 MB fails a limit of 10 but exactly 10 MB passes.
            return (serverConfig.MaxFileSizeLimit > 0 && serverConfig.MaxFileSizeLimit < fileSizeMb) || (serverConfig.MapDriveClientFileSizeLimit > 0 && serverConfig.MapDriveClientFileSizeLimit < fileSizeMb);
        }

        public static bool IsFileTypeAllowed(MwdServerConfig2 serverConfig, FileSystemItem file)
        {
            // An empty allowed list allows every type; matching ignores case.
            return serverConfig.allowedFileTypes.Length == 0 || serverConfig.allowedFileTypes.Contains(file.Info.Extension, StringComparer.OrdinalIgnoreCase);
        }

        public static bool IsFileTypeBlocked(MwdServerConfig2 serverConfig, FileSystemItem file)
        {
            return serverConfig.blockedFileTypes.Contains(file.Info.Extension, StringComparer.OrdinalIgnoreCase);
        }

        public static bool IsFileBlocked(SoldaToApiClient apiClient, FileSystemItem file)
        {
            // May fetch the configuration from the server if the client has none cached.
            MwdServerConfig2 serverConfig = apiClient.GetServerConfig();

            return IsFileTypeBlocked(serverConfig, file) || !IsFileTypeAllowed(serverConfig, file) || IsFileBlockedBySizeLimits(serverConfig, file);
        }
    }
}
