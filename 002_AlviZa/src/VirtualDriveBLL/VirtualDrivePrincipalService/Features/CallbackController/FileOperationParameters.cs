/*
 * Settings for the file-operation quota states: whether the check is active, how many operations
 * are allowed, and the window length in seconds. CreateFromFile loads these settings from a JSON
 * file with Newtonsoft.Json. It falls back to an inactive setting with both limits at 0 when the
 * file is missing, unreadable or cannot be parsed.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.CallbackController
{
    public class FileOperationParameters
    {
        public bool Activated { get; set; }
        public int NumberOfAllowedFileOperations { get; set; }
        public int NumberOfSeconds { get; set; }

        public FileOperationParameters()
        {
        }
        public FileOperationParameters(bool activated, int numberOfAllowedFileOperations, int numberOfSeconds)
        {
            Activated = activated;
            NumberOfAllowedFileOperations = numberOfAllowedFileOperations;
            NumberOfSeconds = numberOfSeconds;
        }

        public static FileOperationParameters CreateFromFile(string filePath)
        {
            // A missing file is created holding the inactive defaults. If that write fails, the
            // failure is ignored and the same defaults are still returned.
            if (!File.Exists(filePath))
            {
                FileOperationParameters data = new FileOperationParameters(false, 0, 0);
                try
                {
                    string jsonData = JsonConvert.SerializeObject(data);
                    File.WriteAllText(filePath, jsonData);
                }
                catch (Exception)
                {
                    ;
                }

                return data;
            }

            // Any error while reading or parsing the file is absorbed, and the caller gets
            // inactive defaults instead of an exception.
            try
            {
                return JsonConvert.DeserializeObject<FileOperationParameters>(File.ReadAllText(filePath));
            }
            catch (Exception)
            {
                return new FileOperationParameters(false, 0, 0);
            }
        }
    }
}
