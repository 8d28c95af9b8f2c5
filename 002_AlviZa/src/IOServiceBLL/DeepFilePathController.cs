/*
 * Keeps file paths within a length limit by swapping any path over 247 characters for a short
 * random name with the same extension, placed in a per-instance subfolder of the user temporary
 * folder. Each long path is remembered, so repeated calls return the same substitute.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AlviZa.IOServiceBLL
{
	public class DeepFilePathController
	{
		private const int MaxFolderPathLength = 247;

		private string _tempFolder;
		private string _userTemporaryFolderPath;
		private Dictionary<string, string> _pathDictionary;

		public DeepFilePathController(string userTemporaryFolderPath)
		{
			// One subfolder name per controller, so every substitute from this instance shares one
			// folder.
			_tempFolder = Guid.NewGuid().ToString();
			_userTemporaryFolderPath = userTemporaryFolderPath;
			_pathDictionary = new Dictionary<string, string>();
		}

		public string MapDeepFilePath(string path)
		{
			if (path.Length <= MaxFolderPathLength)
			{
				return path;
			}

			_pathDictionary.TryGetValue(path, out string mappedDeepPath);
			if (mappedDeepPath != null && mappedDeepPath.Length > 0)
			{
				return mappedDeepPath;
			}

			var newRandomDiskName = string.Format("{0}{1}", Guid.NewGuid().ToString(), Path.GetExtension(path));
			var newMappedDeepPath = Path.Combine(_userTemporaryFolderPath, _tempFolder, newRandomDiskName);
			_pathDictionary.Add(path, newMappedDeepPath);

			return newMappedDeepPath;
		}
	}
}
