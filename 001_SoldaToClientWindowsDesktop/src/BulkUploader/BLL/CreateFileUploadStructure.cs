/*
 * Turns the user's selected files and folders into upload records. Each selected file, and every
 * file found under a selected folder and its subfolders, becomes a FileUploadModel appended to the
 * caller's list, with its local path, server target path, size and timestamps.
 * GetFileUploadStructure walks the selection and returns the file count and total bytes.
 * CreateFileUploadModel derives the relative and server paths by cutting a prefix from each local
 * path. The Id counter lives on the instance, so ids keep rising across calls on one instance.
 */
using AlviZa.Ralteza.Collections;
using SoldaTo.Client.Windows.Desktop.BulkUploader.BLL.Models;
using System;
using System.Collections.Generic;
using System.IO;

namespace SoldaTo.Client.Windows.Desktop.BulkUploader.BLL
{
    public class CreateFileUploadStructure
    {
        /// <summary>
        /// Raised before each model is built, so the first model gets Id 1 and ids are unique
        /// within one instance.
        /// </summary>
        int _id = 0;
        int _uploadBufferSize;
        int _numberOfUploadThreads;
        public CreateFileUploadStructure(int uploadBufferSize, int numberOfUploadThreads)
        {
            _uploadBufferSize = uploadBufferSize;
            _numberOfUploadThreads = numberOfUploadThreads;
        }

        public Tuple<int, long> GetFileUploadStructure(string[] localPaths, string serverPath, IList<FileUploadModel> fileUploadModelList)
        {
            Tuple<int, long> result = new Tuple<int, long>(0, 0);
            int totalNumberOfFiles = 0;
            long totalSize = 0;
            // Folder contents are made relative to the parent of each selected folder, so each
            // selected folder's own name is kept on the server. For example, with C:\a\docs
            // selected, C:\a\docs\x.txt becomes \docs\x.txt. Throws if localPaths is empty.
            var selectedPath = Path.GetDirectoryName(localPaths[0].Trim());

            foreach (string path in localPaths)
            {
                if (File.Exists(path))
                {
                    var fileInfo = new FileInfo(path);
                    fileUploadModelList.Add(CreateFileUploadModel(fileInfo.DirectoryName, path.Trim(), serverPath, fileInfo.Length));
                    totalNumberOfFiles++;
                    totalSize += fileInfo.Length;
                }
                else if (Directory.Exists(path))
                {
                    var di = new DirectoryInfo(path);
                    selectedPath = Path.GetDirectoryName(path.Trim());
                    // The enumeration is recursive and lazy, and the count and size grow as each
                    // file is read.
                    var files = di.EnumerateFiles("*", System.IO.SearchOption.AllDirectories);
                    foreach (var file in files)
                    {
                        fileUploadModelList.Add(CreateFileUploadModel(selectedPath, file.FullName, serverPath, file.Length));
                        totalNumberOfFiles++;
                        totalSize += file.Length;
                    }
                }
            }
            // Item1 is the number of models added by this call and Item2 is their combined size in
            // bytes.
            return new Tuple<int, long>(totalNumberOfFiles, totalSize);
        }        

        private FileUploadModel CreateFileUploadModel(string selectedPath, string localFilePath, string serverPath, long fileSize)
        {
            _id++;
            // A file at a drive root has a null DirectoryName, and the empty prefix then leads to
            // the name-only branches below.
            if (selectedPath==null)
            {
                selectedPath= string.Empty;
            }
            var fi = new FileInfo(localFilePath);
            FileUploadModel fileUploadModel = new FileUploadModel();
            var localFileName = Path.GetFileName(localFilePath);
            fileUploadModel.Id = _id;
            fileUploadModel.LocalFilePath = localFilePath;
            fileUploadModel.LocalDirectoryPath = Path.GetDirectoryName(localFilePath);            
            fileUploadModel.RelativeFilePath = string.IsNullOrEmpty(selectedPath) ? localFileName : localFilePath.Replace(selectedPath, "");
            fileUploadModel.ServerFilePath = string.IsNullOrEmpty(selectedPath) ? $"{serverPath}\\{localFileName}" : $"{serverPath}{localFilePath.Replace(selectedPath, "")}";
            fileUploadModel.ServerDirectoryPath = string.IsNullOrEmpty(selectedPath) ? serverPath : Path.GetDirectoryName(serverPath + localFilePath.Replace(selectedPath, ""));
            fileUploadModel.FileSize = fileSize;
            fileUploadModel.UploadBufferSize = _uploadBufferSize;
            fileUploadModel.NumberOfDownloadThreads = _numberOfUploadThreads;

            fileUploadModel.CreationTimeUTC = fi.CreationTimeUtc;
            fileUploadModel.LastAccessTimeUTC = fi.LastAccessTimeUtc;
            fileUploadModel.LastWriteTimeUTC = fi.LastWriteTimeUtc;

            if (!String.IsNullOrEmpty(selectedPath) && (!serverPath.EndsWith(@"\") && !localFilePath.Replace(selectedPath, "").StartsWith(@"\")))
            {                
                fileUploadModel.ServerFilePath = $"{serverPath}{@"\"}{localFilePath.Replace(selectedPath, "")}";
                 fileUploadModel.ServerDirectoryPath = Path.GetDirectoryName($"{serverPath}{@"\"}{localFilePath.Replace(selectedPath, "")}");
            }            
            
            return fileUploadModel;
        } 

    }
}
