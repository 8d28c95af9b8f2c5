/*
 * Caches directory listings and single file-system entries for the virtual drive, keyed by drive
 * letter plus a backslash path. Three static dictionaries are shared by every instance and guarded
 * by one static lock. They hold the listing of each directory, the entry for each full path, and
 * the time each listing was stored. A listing counts as fresh for cacheRefreshInterval seconds,
 * which is 15 unless SetCacheInterval changes it. GetDirectoryEnumeration hands out only fresh
 * listings. GetFileSystemInfo fetches the parent's children from the server on a miss against a
 * stale parent, and stores them through AddDirectoryEnumeration. The Add, Remove, Replace and Set
 * methods edit cached listings and entries in place.
 */
using AlviZa.LogServiceBLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using SoldaTo.Client.Windows.Desktop.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace SoldaTo.Client.Windows.Desktop.BLL.VirtualDrive
{
    public class DirectoryEnumerationCache
    {
        /// <summary>
        /// Seconds a stored listing stays fresh; because it is static, SetCacheInterval changes it
        /// for every instance.
        /// </summary>
        static double cacheRefreshInterval = 15;

        /// <summary>
        /// The three dictionaries are static, so all instances share one cache, and every access
        /// to them is made under cacheLock.
        /// </summary>
        static Dictionary<string, List<FileSystemInfoEx>> dictionaryDirectories = new Dictionary<string, List<FileSystemInfoEx>>();
        /// <summary>
        /// Entry keys are not built like listing keys. AddFileSystemInfo derives them from the
        /// item's decoded FullName, and the lookups use driveLetter + key exactly as given, without
        /// removing a trailing backslash.
        /// </summary>
        static Dictionary<string, FileSystemInfoEx> dictionaryFileSystemInfo = new Dictionary<string, FileSystemInfoEx>();
        /// <summary>
        /// Entries here are written together with dictionaryDirectories in AddDirectoryEnumeration
        /// and removed with it in RemoveDirectoryEnumeration and ClearCache. So every cached
        /// listing has a time, which the indexer in GetDirectoryEnumeration relies on.
        /// </summary>
        static Dictionary<string, DateTime> dictionaryDirectoriesLastGetTime = new Dictionary<string, DateTime>();
        static readonly object cacheLock = new object();

        /// <summary>
        /// Used only by GetFileSystemInfo to fetch a parent listing on a cache miss.
        /// </summary>
        MwdServer mwdServer;
        public DirectoryEnumerationCache(MwdServer mwdServer)
        {
            this.mwdServer = mwdServer;
        }

        /// <summary>
        /// Removes one trailing backslash, so "X\docs\" and "X\docs" share a key. The root "X\"
        /// becomes plain "X". Only a single backslash is removed.
        /// </summary>
        private string NormalizeDirectoryKey(string dirKey)
        {
            if (dirKey.EndsWith(@"\"))
            {
                dirKey = dirKey.Remove(dirKey.Length - 1, 1);
            }
            return dirKey;
        }

        /// <summary>
        /// Appends the item only when the listing is already cached; otherwise the item is dropped.
        /// There is no duplicate-name check, and the per-path entry dictionary is not touched.
        /// </summary>
        public void AddFileSystemInfoToDirectoryEnumeration(string driveLetter, string dirKey, Models.FileSystemInfoEx value)
        {
            var newKey = $"{driveLetter}{dirKey}";
            newKey = NormalizeDirectoryKey(newKey);

            FileSystemInfoEx fileSystemInfoEx = new FileSystemInfoEx(value);
            lock (cacheLock)
            {
                if (dictionaryDirectories.ContainsKey(newKey))
                {
                    dictionaryDirectories[newKey].Add(fileSystemInfoEx);
                }
            }
        }

        /// <summary>
        /// Removes the first item whose name matches exactly, case included, from a cached listing.
        /// A listing or name that is not found is ignored. The per-path entry for the item stays in
        /// place.
        /// </summary>
        public void RemoveFileSystemInfoFromDirectoryEnumeration(string driveLetter, string dirKey, string name)
        {
            var newKey = $"{driveLetter}{dirKey}";
            newKey = NormalizeDirectoryKey(newKey);

            lock (cacheLock)
            {
                List<FileSystemInfoEx> list;
                if (dictionaryDirectories.TryGetValue(newKey, out list))
                {
                    var toBeRemoved = list.FirstOrDefault(x => x.Name == name);

                    if (toBeRemoved != null)
                    {
                        list.Remove(toBeRemoved);
                        dictionaryDirectories[newKey] = list;
                    }
                }
            }
        }

        /// <summary>
        /// Splits fileName at its last backslash. Example: with fileName "\a\b.txt" and an empty
        /// pathPrefix, the parent is "\a" and the name is "b.txt". For "\b.txt" the parent is
        /// pathPrefix alone, which with an empty prefix normalizes to the root key. fileName must
        /// contain a backslash, or Substring throws.
        /// </summary>
        public void ReplaceFileSystemInfoFromDirectoryEnumeration2(string driveLetter, string fileName, string pathPrefix, Models.FileSystemInfoEx info)
        {
            int indexOfLastSlash = fileName.LastIndexOf('\\');
            string parentDirPath = pathPrefix + fileName.Substring(0, indexOfLastSlash);
            string actualFileName = fileName.Substring(indexOfLastSlash + 1);

            ReplaceFileSystemInfoFromDirectoryEnumeration(driveLetter, parentDirPath, actualFileName, info);
        }
        /// <summary>
        /// Puts the new item in the position of the old item with the same name, so the listing
        /// order is kept. If no item has that name, the new one is appended. Nothing happens when
        /// the listing is not cached.
        /// </summary>
        public void ReplaceFileSystemInfoFromDirectoryEnumeration(string driveLetter, string dirKey, string name, Models.FileSystemInfoEx value)
        {
            var newKey = $"{driveLetter}{dirKey}";
            newKey = NormalizeDirectoryKey(newKey);

            FileSystemInfoEx fileSystemInfoEx = new FileSystemInfoEx(value);
            lock (cacheLock)
            {
                List<FileSystemInfoEx> list;
                if (dictionaryDirectories.TryGetValue(newKey, out list))
                {
                    var index = list.FindIndex(x => x.Name == name);

                    if (index != -1)
                    {
                        list.RemoveAt(index);
                        list.Insert(index, fileSystemInfoEx);
                    }
                    else
                    {
                        list.Add(fileSystemInfoEx);
                    }
                }
            }
        }

        /// <summary>
        /// Changes only the copy held in the listing. The per-path entry is updated separately
        /// through SetFileSystemInfoLength.
        /// </summary>
        public void SetFileSystemInfoLengthFromDirectoryEnumeration(string driveLetter, string dirKey, string name, long length)
        {
            var newKey = $"{driveLetter}{dirKey}";
            newKey = NormalizeDirectoryKey(newKey);

            lock (cacheLock)
            {
                List<FileSystemInfoEx> list;
                if (dictionaryDirectories.TryGetValue(newKey, out list))
                {
                    var fileSystemInfoEx = list.FirstOrDefault(x => x.Name == name);

                    if (fileSystemInfoEx != null)
                    {
                        fileSystemInfoEx.SetLength(length);
                        dictionaryDirectories[newKey] = list;
                    }
                }
            }
        }

        /// <summary>
        /// Stores or overwrites the listing, stamps it with DateTime.Now, and then registers every
        /// item as a per-path entry. The call to AddFileSystemInfo takes cacheLock again on the
        /// same thread, which C# lock allows.
        /// </summary>
        public void AddDirectoryEnumeration(string driveLetter, string key, List<Models.FileSystemInfoEx> value)
        {
            var newKey = $"{driveLetter}{key}";
            newKey = NormalizeDirectoryKey(newKey);

            var converted = value.ConvertAll(FileSystemInfoEx.ToFileSystemInfoEx);

            lock (cacheLock)
            {
                if (dictionaryDirectories.ContainsKey(newKey))
                {
                    dictionaryDirectories[newKey] = converted;
                    dictionaryDirectoriesLastGetTime[newKey] = DateTime.Now;
                }
                else
                {
                    dictionaryDirectories.Add(newKey, converted);
                    dictionaryDirectoriesLastGetTime.Add(newKey, DateTime.Now);
                }

                // add FileSystemInfo to dictionaryFileSystemInfo
                foreach (var e in value)
                {
                    AddFileSystemInfo(driveLetter, e);
                }
            }
        }

        /// <summary>
        /// Reports only whether the listing is present, whether or not it is still fresh.
        /// </summary>
        public bool DirectoryExistsInCache(string driveLetter, string key)
        {
            var newKey = $"{driveLetter}{key}";
            newKey = NormalizeDirectoryKey(newKey);

            lock (cacheLock)
            {
                return dictionaryDirectories.ContainsKey(newKey);
            }
        }

        /// <summary>
        /// Drops a listing and its time stamp together; the per-path entries of its items remain.
        /// </summary>
        public void RemoveDirectoryEnumeration(string driveLetter, string key)
        {
            var newKey = $"{driveLetter}{key}";
            newKey = NormalizeDirectoryKey(newKey);

            lock (cacheLock)
            {
                dictionaryDirectories.Remove(newKey);
                dictionaryDirectoriesLastGetTime.Remove(newKey);
            }
        }

        /// <summary>
        /// The key comes from the URL-decoded FullName, not from a caller-supplied key. A name that
        /// starts with "dav/" or "dav\" keeps the text after "dav", which begins with the
        /// separator; any other name gets exactly one leading backslash. All slashes become
        /// backslashes. Example: drive "X" with "dav/a/b.txt" gives "X\a\b.txt", and "a/b" gives
        /// "X\a\b". An existing entry is overwritten.
        /// </summary>
        public void AddFileSystemInfo(string driveLetter, Models.FileSystemInfoEx value)
        {
            FileSystemInfoEx fileSystemInfoEx = new FileSystemInfoEx(value);

            string decodedValueDotName = UrlUtility.UrlDecode(value.FullName);

            string formattedValueUrl = string.Empty;
            if (decodedValueDotName.StartsWith("dav/") || decodedValueDotName.StartsWith(@"dav\"))
            {
                formattedValueUrl = decodedValueDotName.Substring(3).Replace("/", @"\");
            }
            else
            {
                formattedValueUrl = $@"\{(decodedValueDotName.StartsWith(@"\") ? decodedValueDotName.Substring(1).Replace("/", @"\") : decodedValueDotName.Replace("/", @"\"))}";
            }
            var newKey = $"{driveLetter}{formattedValueUrl}";

            lock (cacheLock)
            {
                if (!dictionaryFileSystemInfo.ContainsKey(newKey))
                {
                    dictionaryFileSystemInfo.Add(newKey, fileSystemInfoEx);
                }
                else
                {
                    dictionaryFileSystemInfo[newKey] = fileSystemInfoEx;
                }
            }
        }

        /// <summary>
        /// The key must match the stored key exactly, case included; a key that is not found is
        /// ignored.
        /// </summary>
        public void RemoveFileSystemInfo(string driveLetter, string key)
        {
            var newKey = $"{driveLetter}{key}";

            lock (cacheLock)
            {
                if (dictionaryFileSystemInfo.ContainsKey(newKey))
                {
                    dictionaryFileSystemInfo.Remove(newKey);
                }
            }
        }

        /// <summary>
        /// Uses the same exact-key rule as RemoveFileSystemInfo and leaves cached listings
        /// unchanged.
        /// </summary>
        public void SetFileSystemInfoLength(string driveLetter, string key, long length)
        {
            var newKey = $"{driveLetter}{key}";

            lock (cacheLock)
            {
                if (dictionaryFileSystemInfo.ContainsKey(newKey))
                {
                    dictionaryFileSystemInfo[newKey].SetLength(length);
                }
            }
        }

        public void SetFileSystemInfoFileAttributes(string driveLetter, string key, FileAttributes fileAttributes)
        {
            var newKey = $"{driveLetter}{key}";

            lock (cacheLock)
            {
                if (dictionaryFileSystemInfo.ContainsKey(newKey))
                {
                    dictionaryFileSystemInfo[newKey].SetFileAttributes(fileAttributes);
                }
            }
        }

        /// <summary>
        /// Returns true only for a cached listing stored less than cacheRefreshInterval seconds
        /// ago, or for any cached listing when alwaysReturn is set; on false the out list is empty.
        /// Example: with an interval of 15 and a listing stored at 10:00:00, a call at 10:00:14
        /// succeeds and one at 10:00:15 does not. A mask other than "*" is matched as an exact,
        /// case-sensitive name, not as a wildcard, so "*.txt" matches only an item with that
        /// literal name.
        /// </summary>
        public bool GetDirectoryEnumeration(string driveLetter, string key, string mask, out List<FileSystemInfoEx> fileSystemInfoArray, bool alwaysReturn = false)
        {
            var newKey = $"{driveLetter}{key}";
            newKey = NormalizeDirectoryKey(newKey);

            fileSystemInfoArray = new List<FileSystemInfoEx>();

            lock (cacheLock)
            {
                if (dictionaryDirectories.ContainsKey(newKey))
                {
                    var lastGet = dictionaryDirectoriesLastGetTime[newKey];
                    if (alwaysReturn || lastGet.AddSeconds(cacheRefreshInterval) > DateTime.Now)
                    {
                        if (mask != "*")
                        {
                            var list = dictionaryDirectories[newKey];

                            foreach (var i in list)
                            {
                                if (i.Name == mask)
                                {
                                    fileSystemInfoArray.Add(i);
                                }
                            }
                        }
                        else
                        {
                            // For "*" the caller receives a copy of the cached list, so it can be
                            // enumerated while the cache changes.
                            fileSystemInfoArray = new List<FileSystemInfoEx>(dictionaryDirectories[newKey]);
                        }
                        return true;
                    }

                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the path without its last segment and without trailing backslashes. Examples:
        /// "\a\b\" and "\a\b" both give "\a", and "\a" gives an empty string. A path with no
        /// non-empty segment gives "\". A non-empty path must contain a backslash, or Substring
        /// throws.
        /// </summary>
        private string GetParentDirName(string path)
        {
            string result = @"\";
            List<string> list2 = new System.Collections.Generic.List<string>();
            list2.Add(@"\");
            List<string> list = path.Split(list2.ToArray(), StringSplitOptions.RemoveEmptyEntries).ToList<string>();
            if (list.Count > 0)
            {
                path = path.TrimEnd(new[] { '\\' });
                var index = path.LastIndexOf('\\');
                result = path.Substring(0, index);
                result = result.TrimEnd(new[] { '\\' });
            }
            return result;
        }

        /// <summary>
        /// Scans every entry under the lock and compares keys case-insensitively. It returns the
        /// key in its stored casing, or null when nothing matches. The cast to a nullable pair is
        /// what lets FirstOrDefault yield null instead of an empty pair.
        /// </summary>
        public string GetFileRelativePathFromCache(string driveLetter, string key)
        {
            string fileKey = $"{driveLetter}{key}";

            KeyValuePair<string, FileSystemInfoEx>? result;
            lock (cacheLock)
            {
                result = dictionaryFileSystemInfo.Where(x => x.Key.ToLower() == fileKey.ToLower())
                                                 .Select(x => (KeyValuePair<string, FileSystemInfoEx>?)x)
                                                 .FirstOrDefault();
            }

            if (result.HasValue)
                return result.Value.Key;
            return null;
        }

        /// <summary>
        /// Makes a linear, case-insensitive search that returns the stored entry or null. An
        /// exception during the scan leads to at most three attempts in total, with 100 ms pauses
        /// between them; after the last failure the method returns null.
        /// </summary>
        public FileSystemInfoEx GetFileSystemInfoCaseInvariant(string driveLetter, string key)
        {
            FileSystemInfoEx result = null;
            int retryCount = 3;

            do
            {
                try
                {
                    string fileKey = $"{driveLetter}{key}".ToLower();
                    lock (cacheLock)
                    {
                        foreach (KeyValuePair<string, FileSystemInfoEx> entry in dictionaryFileSystemInfo)
                        {
                            if (entry.Key.ToLower() == fileKey)
                            {
                                result = entry.Value;
                                break;
                            }
                        }
                    }
                }
                catch
                {
                    Thread.Sleep(100);
                    retryCount--;
                    continue;
                }
                break;

            } while (retryCount > 0);
            return result;
        }

        /// <summary>
        /// Looks up the exact key first. On a miss whose parent listing is still fresh, the miss is
        /// trusted and "File not found" is thrown without any server call. Otherwise the parent's
        /// children are fetched and stored, and the key is looked up again; if it is still missing,
        /// the method throws. When the server call itself fails, the method returns null instead of
        /// throwing.
        /// </summary>
        public FileSystemInfoEx GetFileSystemInfo(string driveLetter, string key)
        {
          FileSystemInfoEx i = null;

          bool throwException = false;

          try
          {
            string newKey = $"{driveLetter}{key}";

            bool found;
            lock (cacheLock)
            {
              found = dictionaryFileSystemInfo.TryGetValue(newKey, out i);
            }
            if (!found)
            {
              // nem találja...
              string parentDirName = GetParentDirName(key);

              // The key is built without NormalizeDirectoryKey, which still matches because
              // GetParentDirName already trims trailing backslashes. For a root-level key the
              // parent is "", and the key becomes the bare drive letter, the same as the
              // normalized root listing.
              string parentDirKey = $"{driveLetter}{parentDirName}";
              DateTime lastGet;
              bool parentChecked;
              lock (cacheLock)
              {
                parentChecked = dictionaryDirectoriesLastGetTime.TryGetValue(parentDirKey, out lastGet);
              }
              if (parentChecked)
              {
                // Example: with an interval of 15, a parent stored 4 seconds ago means the miss is
                // trusted; a parent stored 20 seconds ago is fetched again.
                TimeSpan timeSpan = DateTime.Now - lastGet;
                if (timeSpan.TotalSeconds < cacheRefreshInterval)
                {
                  throwException = true;
                  Log.LogInformation("GetFileSystemInfo, file/directory not found in cache, key: " + key + ", parent dir (" + parentDirName + ") already checked " + timeSpan.TotalSeconds + " seconds ago");
                }
              }

              if (!throwException)
              {
                // megnézzük a file parent dirjét, tehát dir az exist_e,    megjegyzés: ha cachelt parent dir lastChecked ideje a cacheRefreshInterval-on belül van, akkor nem megyünk el ide, nem kell semmit csinálni, ez kedvezõ
                // esetleg ha rég lekérdeztük a cuccot akkor újra lekérdezzük
                var tr = mwdServer.ServerCall<OperationResult<List<Models.FileSystemInfoEx>>>(
                () =>
                {
                  return mwdServer.FolderGetChildrenStatic(parentDirName);
                }
                );

                if (tr.Success)
                {
                  // ok, refresh volt, jó hogy refresh volt, meghívtuk a lekérdezést, mentheten az eredményt 
                  AddDirectoryEnumeration(driveLetter, parentDirName, tr.Result);





                  bool foundAfterRefresh;
                  lock (cacheLock)
                  {
                    foundAfterRefresh = dictionaryFileSystemInfo.TryGetValue(newKey, out i);
                  }
                  if (!foundAfterRefresh)
                  {
                    i = null;
                    throwException = true;
                    Log.LogInformation("GetFileSystemInfo, file/directory not found in cache, key: " + key);
                  }
                }
                else
                {
                  // magát refreshelés sikertelen volt, a lekérdezés nem ment lefele...

                  i = null;
                  Log.LogInformation("GetFileSystemInfo, file/directory not found in cache because FolderGetChildrenStatic returned with error, key: " + key);
                }
              }
            }

            if (i == null)
            {
              Log.LogInformation("GetFileSystemInfo, key: " + key + ", i is null");
            }
            else
            {
              Log.LogInformation($"GetFileSystemInfo, key: {key}, Name: {i.Name}, Exists: {i.Exists}");
            }
          }
          catch (Exception ex)
          {
            Log.LogException(ex, "GetFileSystemInfo");
            throw ex;
          }

          // Thrown after the try block, so the catch above does not log this miss as an exception.
          if (throwException)
          {
            throw new Exception("File not found");
          }
          return i;
        }

        /// <summary>
        /// Empties the shared cache for every instance by putting new dictionaries in place under
        /// the lock.
        /// </summary>
        public void ClearCache()
        {
            lock (cacheLock)
            {
                dictionaryDirectories = new Dictionary<string, List<FileSystemInfoEx>>();
                dictionaryFileSystemInfo = new Dictionary<string, FileSystemInfoEx>();
                dictionaryDirectoriesLastGetTime = new Dictionary<string, DateTime>();
            }
        }

        /// <summary>
        /// Takes effect for all instances at their next freshness check; stored time stamps are not
        /// reset.
        /// </summary>
        public static void SetCacheInterval(double interval)
        {
            cacheRefreshInterval = interval;
        }
    }
}
