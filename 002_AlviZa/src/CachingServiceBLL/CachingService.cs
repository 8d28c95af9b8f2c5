/*
 * Keeps directory listings in a ConcurrentDictionary keyed by lowercased directory path; each
 * CacheValue holds the items, the last enumeration time and a flag that forces re-enumeration. A
 * caller asks CacheIsExpiredOrFolderNotEnumerated whether to list a directory again and passes the
 * listing to Update, which merges it into the cached list, updating existing item objects in
 * place. Item methods split a path through PathService into parent directory and name and change
 * the parent's list; directory methods create, drop or re-key the directory's own entry. Item
 * names match ignoring case when adding, getting and deleting, but exactly in Update and
 * MoveVirtualFileSystemInfo.
 */
using AlviZa.IOServiceBLL.Services;
using AlviZa.IOServiceBLL.Types;
using AlviZa.VirtualDriveBLL.Types;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlviZa.CachingServiceBLL
{
    public class CachingService
    {
        /// <summary>
        /// Age in seconds after which a listing is stale; the check uses &gt;=, so with 15 a
        /// listing exactly 15 s old is already expired.
        /// </summary>
        public int DIRECTORY_REFRESH_INTERVAL { get; set; } = 15;

        public double FILE_REFRESH_INTERVAL { get; set; } = 0.15;

        /// <summary>
        /// The mere presence of a key is what DirectoryIsEnumerated and FileIsInCache report, even
        /// when its item list is empty.
        /// </summary>
        private ConcurrentDictionary<string, CacheValue> _cacheDictionary;
        private PathService                              _pathService;

        public CachingService(PathService pathService, int refreshDirectoryCache, double refreshFileCache)
        {
            DIRECTORY_REFRESH_INTERVAL = refreshDirectoryCache;
            FILE_REFRESH_INTERVAL = refreshFileCache;

            _pathService = pathService;
            _cacheDictionary = new ConcurrentDictionary<string, CacheValue>();
        }

        /// <summary>
        /// Keys and timestamps stay, so DirectoryIsEnumerated and FileIsInCache still return true
        /// while item lookups find nothing.
        /// </summary>
        public void AdjustCacheOnServerOffline()
        {
            foreach (var entry in _cacheDictionary)
            {
                entry.Value.DirectoryContents.Clear();
            }
        }

        /// <summary>
        /// DateTime.MinValue for an unknown directory matches what
        /// CacheIsExpiredOrFolderNotEnumerated reports through its out parameter.
        /// </summary>
        public DateTime LastDirectoryEnumeration(string directoryPath)
        {
            _cacheDictionary.TryGetValue(directoryPath.ToLower(), out var cacheValue);
            return cacheValue?.LastDirectoryEnumeration ?? DateTime.MinValue;
        }

        /// <summary>
        /// For a content refresh, cache is expired when 
        /// 1) no content in cache
        /// 2) when cache older then DIRECTORY_REFRESH_INTERVAL seconds
        /// OR when enforce re-enumeration on this directory it is enforced - even if the cache is not expired.
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <returns></returns>
        public bool CacheIsExpiredOrFolderNotEnumerated(string directoryPath, out DateTime lastEnumeration)
        {
            bool cacheIsExpired;
            // With an interval of 15, a listing made 10 s ago is fresh and falls through to the
            // re-enumeration flag, one made 20 s ago is expired, and a missing entry always counts
            // as expired.
            if (_cacheDictionary.TryGetValue(directoryPath.ToLower(), out var cacheValue))
            {
                var cacheTime = DateTime.Now - cacheValue.LastDirectoryEnumeration;
                cacheIsExpired = cacheTime.TotalSeconds >= DIRECTORY_REFRESH_INTERVAL;

                lastEnumeration = cacheValue.LastDirectoryEnumeration;
            }
            else
            {
                lastEnumeration = DateTime.MinValue;
                cacheIsExpired = true;
            }

            // A fresh listing still reports true when EnforceReEnumeration is set; cacheValue is
            // non-null here because only the found branch can leave cacheIsExpired false.
            if (!cacheIsExpired) return cacheValue?.EnforceReEnumeration ?? false;

            return true;
        }

        /// <summary>
        /// Example: cached {a, b} and data {b, c} keep the cached b object, updated from the new b,
        /// append c, then drop a unless IsWindowsSystemFile("a") is true, giving {b, c}. With
        /// nothing cached, data itself is stored.
        /// </summary>
        public void Update(string directoryPath, List<VirtualFileSystemInfo> data, bool isRootOfStackedShare, bool isDlp, Func<string, bool> IsWindowsSystemFile)
        {
            // Taken before merging so the stored enumeration time marks when this refresh began;
            // it overwrites the timestamp Add sets.
            var enumerationStart = DateTime.Now;
            var oldList = Get(directoryPath);

            Dictionary<string, VirtualFileSystemInfo> oldContents = null;

            // Dictionary.Add throws on a repeated name, so the cached list must not hold two items
            // with the same name; unnamed items stay out of the index and so are never removed
            // below.
            if (oldList != null)
            {
                oldContents = new Dictionary<string, VirtualFileSystemInfo>();
                foreach (var item in oldList)
                {
                    if (!string.IsNullOrEmpty(item.Name))
                        oldContents.Add(item.Name, item);
                }
            }

            foreach (var item in data)
            {
                // At the root of a stacked share, "docs" becomes "Docs" and may take the DLP
                // folder name; this happens before the lookup below, so matching uses the changed
                // name.
                if (item.IsFolder && isRootOfStackedShare)
                {
                    if (!string.IsNullOrEmpty(item.Name) && !char.IsUpper(item.Name[0]))
                    {
                        item.Name = char.ToUpperInvariant(item.Name[0]) + item.Name.Substring(1);
                    }

                    if (isDlp || item.DownloadDisabled)
                    {
                        item.Name = VirtualFileSystemInfo.CreateDLPFolder(item.Name).Name;
                    }

                    item.Attributes += 0x10000;
                }
                
                if (oldList != null)
                {
                    // New items need non-null names while a listing is cached, since TryGetValue
                    // throws on a null key. Removing a match leaves oldContents holding only
                    // cached items missing from the new data.
                    if (oldContents != null && oldContents.TryGetValue(item.Name, out var oldItem))
                    {
                        //save memory: keep the object alive that windows has aquired a handle on.
                        oldItem.Update(item);
                        oldContents.Remove(item.Name);
                    }
                    else
                        oldList.Add(item);
                }
            }

            if (oldList == null)
            {
                Add(directoryPath, data);
            }
            else if (oldContents != null)
            {

                // remove items left after new data has been processed
                foreach (var item in oldContents.Values)
                {
                    // Leftovers the callback flags as Windows system files stay listed although
                    // the new data lacks them.
                    if (!IsWindowsSystemFile(item.Name))
                    {
                        oldList.Remove(item);
                    }
                }
            }

            // This indexer access needs the entry, which exists here because Get found it or Add
            // just created it.
            EnforceReEnumerationOnDirectory(directoryPath, false);
            _cacheDictionary[directoryPath.ToLower()].LastDirectoryEnumeration = enumerationStart;
        }

        /// <summary>
        /// Replaces any existing entry wholesale and stamps it with the current time.
        /// </summary>
        public void Add(string directoryPath, List<VirtualFileSystemInfo> data)
        {
            _cacheDictionary[directoryPath.ToLower()] = new CacheValue(data) { LastDirectoryEnumeration = DateTime.Now };
        }

        /// <summary>
        /// Null rather than an empty list is how Update tells a first listing from a refresh.
        /// </summary>
        public List<VirtualFileSystemInfo> Get(string directoryPath)
        {
            if (_cacheDictionary.TryGetValue(directoryPath.ToLower(), out var cacheValue))
            {
                return cacheValue.DirectoryContents;
            }
            return null;

        }

        /// <summary>
        /// A missing parent gets an empty entry, which makes it count as enumerated. Since names
        /// match ignoring case, adding "Report.txt" updates a cached "report.txt" instead of adding
        /// a second item.
        /// </summary>
        public void AddVirtualFileSystemInfo(string path, VirtualFileSystemInfo virtualFileSystemInfo)
        {
            var pathInfo = _pathService.ExtractPathInfo(path);
            var directoryPathLowerCase = pathInfo.DirectoryPath.ToLower();

            if (!_cacheDictionary.TryGetValue(directoryPathLowerCase, out var cacheValue))
            {
                cacheValue = _cacheDictionary[directoryPathLowerCase] = new CacheValue();
            }

            var directoryContents   = cacheValue.DirectoryContents;
            var itemInCache         = directoryContents.FirstOrDefault(x => !string.IsNullOrEmpty(x?.Name) && virtualFileSystemInfo != null && x.Name.Equals(virtualFileSystemInfo.Name, StringComparison.OrdinalIgnoreCase));

            if (itemInCache == null)
            {
                directoryContents.Add(virtualFileSystemInfo);
            }
            else
            {
                itemInCache.Update(virtualFileSystemInfo);
            }
        }

        /// <summary>
        /// Also ensures the directory has its own entry under its full path, so
        /// DirectoryIsEnumerated reports true for it before any listing; an existing entry is left
        /// untouched.
        /// </summary>
        public void AddVirtualDirectorySystemInfo(string path, VirtualFileSystemInfo virtualFileSystemInfo)
        {
            var pathInfo = _pathService.ExtractPathInfo(path);
            AddVirtualFileSystemInfo(path, virtualFileSystemInfo);
            if (!_cacheDictionary.ContainsKey(pathInfo.FullPath.ToLower()))
            {
                _cacheDictionary[pathInfo.FullPath.ToLower()] = new CacheValue();
            }
        }

        public void DeleteVirtualFileSystemInfo(string path)
        {
            var pathInfo = _pathService.ExtractPathInfo(path);
            var fileName = pathInfo.FileName.ToLower();
            if (_cacheDictionary.TryGetValue(pathInfo.DirectoryPath.ToLower(), out var cacheValue))
            {
                cacheValue.DirectoryContents.RemoveAll(x => x?.Name?.ToLower() == fileName);
            }
        }

        /// <summary>
        /// Drops both the directory's own entry and its item in the parent list.
        /// </summary>
        public void DeleteVirtualDirectorySystemInfo(string path)
        {
            var pathInfo = _pathService.ExtractPathInfo(path);
            _cacheDictionary.TryRemove(pathInfo.FullPath.ToLower(), out _);
            var fileName = pathInfo.FileName.ToLower();
            if (_cacheDictionary.TryGetValue(pathInfo.DirectoryPath.ToLower(), out var cacheValue))
            {
                cacheValue.DirectoryContents.RemoveAll(x => x?.Name?.ToLower() == fileName);
            }
        }

        /// <summary>
        /// True only when the parent is cached and holds a name matching ignoring case; otherwise
        /// the out value is null.
        /// </summary>
        public bool GetVirtualFileSystemInfo(string path, out VirtualFileSystemInfo virtualFileSystemInfo)
        {
            // this method is independent of nested/dlp: the full path is used
            virtualFileSystemInfo = null;
            
            var pathInfo = _pathService.ExtractPathInfo(path);
            if (_cacheDictionary.TryGetValue(pathInfo.DirectoryPath.ToLower(), out var cacheValue))
            {
                virtualFileSystemInfo = cacheValue
                    .DirectoryContents.FirstOrDefault(x => x?.Name?.ToLower() == pathInfo.FileName.ToLower());

                return virtualFileSystemInfo != null;
            }
            return false;
        }

        public VirtualFileSystemInfo GetVirtualFileSystemInfo(string path)
        {
            // this method is independent of nested/dlp: the full path is used

            var pathInfo = _pathService.ExtractPathInfo(path);
            if (!_cacheDictionary.TryGetValue(pathInfo.DirectoryPath.ToLower(), out var cacheValue))
            {
                return null;
            }
            return cacheValue.DirectoryContents.FirstOrDefault(x => x?.Name?.ToLower() == pathInfo.FileName.ToLower());
        }

        /// <summary>
        /// The file name in path plays no part: the result is the first non-empty ProviderType
        /// among the parent directory's items, or string.Empty.
        /// </summary>
        public string GetProviderType(string path)
        {
            // this method is independent of nested/dlp: the caller must generate the cache key

            VirtualFileSystemInfo file = null;
            var pathInfo = _pathService.ExtractPathInfo(path);
            if (_cacheDictionary.TryGetValue(pathInfo.DirectoryPath.ToLower(), out var cacheValue))
            {
                file = cacheValue.DirectoryContents.FirstOrDefault(x => !string.IsNullOrEmpty(x?.ProviderType));

                if (!string.IsNullOrEmpty(file?.ProviderType))
                {
                    return file.ProviderType;
                }
            }
            
            return string.Empty;
            
        }

        /// <summary>
        /// Both branches index the old parent entry directly, so an uncached old directory throws
        /// KeyNotFoundException.
        /// </summary>
        public void MoveVirtualFileSystemInfo(string oldPath, string newPath)
        {
            // this is only relevant for files, not folders
            var pathInfoOld = _pathService.ExtractPathInfo(oldPath);
            var pathInfoNew = _pathService.ExtractPathInfo(newPath);

            // is it rename?
            if (IsRenameOperation(pathInfoOld, pathInfoNew))
            {
                // Example: "old.docx" without a provider type and "new.docx" with type P; renaming
                // old.docx to new.docx copies P over, removes the other item and renames, leaving
                // one "new.docx" carrying P.
                var cacheValues = _cacheDictionary[pathInfoOld.DirectoryPath.ToLower()].DirectoryContents;

                var fileToMove = cacheValues.FirstOrDefault(x => x != null && x.Name == pathInfoOld.FileName);
                var fileToDelete = cacheValues.FirstOrDefault(x => x != null && x.Name == pathInfoNew.FileName);

                if (fileToMove != null && string.IsNullOrEmpty(fileToMove.ProviderType))
                {
                    // case changed file rename could invalidate the ProviderType so we copy it if we can
                    if (!string.IsNullOrEmpty(fileToDelete?.ProviderType))
                    {
                        fileToMove.ProviderType = fileToDelete.ProviderType;
                    }
                }

                if (fileToDelete != null)
                {
                    cacheValues.Remove(fileToDelete);
                }

                if (fileToMove != null)
                {
                    fileToMove.Rename(pathInfoNew.FileName);
                }
            }
            else
            {
                var currentDirContents = _cacheDictionary[pathInfoOld.DirectoryPath.ToLower()];
                
                // First throws when no item has the old name; then every item with that exact name
                // leaves the old parent.
                var info = currentDirContents.DirectoryContents.First(x => x != null && x.Name == pathInfoOld.FileName);
                currentDirContents.DirectoryContents.RemoveAll(x => x != null && x.Name == pathInfoOld.FileName);
                // The entry takes its new name before the target folder is searched for it.
                info.Rename(pathInfoNew.FileName);

                var newDirectoryPath = pathInfoNew.DirectoryPath.ToLower();
                
                VirtualFileSystemInfo existingItemInCache = null;
                // An uncached target gets a new entry holding only this item, which marks it
                // enumerated; a same-named item already there is updated instead of duplicated.
                if (_cacheDictionary.TryGetValue(newDirectoryPath, out var newDirContents))
                {
                    existingItemInCache = newDirContents.DirectoryContents.FirstOrDefault(x => x != null && info != null && x.Name == info.Name);
                }
                else
                {
                    newDirContents = _cacheDictionary[newDirectoryPath] = new CacheValue();
                }

                if(existingItemInCache == null)
                    newDirContents.DirectoryContents.Add(info);
                else
                    existingItemInCache.Update(info);
            }
        }

        public void MoveVirtualDirectoryInfo(string oldPath, string newPath)
        {
            var pathInfoOld = _pathService.ExtractPathInfo(oldPath);
            var pathInfoNew = _pathService.ExtractPathInfo(newPath);

            if (IsRenameOperation(pathInfoOld, pathInfoNew))
            {
                // 2) the directory has to be duplicated under the new name with the *same* _lastdirectoryenumeration,
                //    if there was already one present for the destination, this has to be overwritten
                // 3) the old directory entry has to be deleted from it's parent cache entry
                if (_cacheDictionary.ContainsKey(pathInfoOld.FullPath.ToLower()))
                {
                    // The contents list is read before DeleteVirtualDirectorySystemInfo removes
                    // the old key, then stored under the new path by Add, which stamps the current
                    // time.
                    var cachedContent = _cacheDictionary[pathInfoOld.FullPath.ToLower()].DirectoryContents;

                    var fileInfoDirectory = GetVirtualFileSystemInfo(oldPath);
                    // Renaming before the delete keeps the item in the parent list, because the
                    // delete removes parent items by the old name.
                    fileInfoDirectory?.Rename(pathInfoNew.FileName);

                    DeleteVirtualDirectorySystemInfo(oldPath);
                    Add(pathInfoNew.FullPath.ToLower(), cachedContent);
                }
                else
                {
                    // directory has not been persisted in cache, we only need the directory file info
                    var fileInfoDirectory = GetVirtualFileSystemInfo(oldPath);
                    fileInfoDirectory?.Rename(pathInfoNew.FileName);                    
                }
            }
            else
            {
                // directory has been moved to a different directory:
                // the old entries are removed and the cached contents are kept under the new path
                if (_cacheDictionary.ContainsKey(pathInfoOld.FullPath.ToLower()))
                {
                    var cachedContent = _cacheDictionary[pathInfoOld.FullPath.ToLower()].DirectoryContents;

                    var fileInfoDirectory = GetVirtualFileSystemInfo(oldPath);

                    // Here the item is renamed only after the delete, so it leaves the old parent;
                    // AddVirtualDirectorySystemInfo then adds it to the new parent, and its entry
                    // creation does nothing because Add already made the key.
                    DeleteVirtualDirectorySystemInfo(oldPath);
                    Add(pathInfoNew.FullPath.ToLower(), cachedContent);

                    if (fileInfoDirectory != null)
                    {
                        fileInfoDirectory.Rename(pathInfoNew.FileName);
                        AddVirtualDirectorySystemInfo(newPath, fileInfoDirectory);
                    }
                }
                else
                {
                    // Without a cached listing only the item moves, and
                    // AddVirtualDirectorySystemInfo gives the new path an empty entry.
                    var fileInfoDirectory = GetVirtualFileSystemInfo(oldPath);

                    DeleteVirtualDirectorySystemInfo(oldPath);

                    if (fileInfoDirectory != null)
                    {
                        fileInfoDirectory.Rename(pathInfoNew.FileName);
                        AddVirtualDirectorySystemInfo(newPath, fileInfoDirectory);
                    }
                }
            }
        }

        public void ClearCache()
        {
            _cacheDictionary.Clear();
        }

        /// <summary>
        /// An exact string comparison, so a parent path differing only in letter case counts as a
        /// move.
        /// </summary>
        bool IsRenameOperation(PathInfo oldPathInfo, PathInfo newPathInfo)
        {
            return oldPathInfo.DirectoryPath == newPathInfo.DirectoryPath;
        }

        /// <summary>
        /// This and the setters below change only an already cached item; for an uncached path they
        /// do nothing.
        /// </summary>
        public void SetVirtualFileSystemInfoSize(string path, long size)
        {
            var virtualFileSystemInfo = GetVirtualFileSystemInfo(path);
            if (virtualFileSystemInfo != null)
            {
                virtualFileSystemInfo.Length = size;
            }
        }

        public void SetVirtualFileSystemInfoAttributes(string path, FileAttributes attributes)
        {
            var virtualFileSystemInfo = GetVirtualFileSystemInfo(path);
            if (virtualFileSystemInfo != null)
            {
                virtualFileSystemInfo.Attributes = attributes;
            }
        }

        /// <summary>
        /// Expects the directory path itself, not a file path.
        /// </summary>
        public bool DirectoryIsEnumerated(string path)
        {
            return _cacheDictionary.ContainsKey(path.ToLower());
        }

        /// <summary>
        /// True whenever the parent directory has an entry, whether or not the file is listed; a
        /// missing key throws KeyNotFoundException from the indexer, which, like any failure in
        /// ExtractPathInfo, yields false.
        /// </summary>
        public bool FileIsInCache(string fileName)
        {
            try
            {
                var pathInfo = _pathService.ExtractPathInfo(fileName);
                var dummy = _cacheDictionary[pathInfo.DirectoryPath.ToLower()];
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void SetVirtualFileSystemInfoCreationTime(string path, DateTime creationTimeUtc)
        {
            var virtualFileSystemInfo = GetVirtualFileSystemInfo(path);
            if (virtualFileSystemInfo != null)
            {
                virtualFileSystemInfo.CreationTimeUtc = creationTimeUtc;
            }
        }

        public void SetVirtualFileSystemInfoWriteTime(string path, DateTime lastWriteTimeUtc)
        {
            var virtualFileSystemInfo = GetVirtualFileSystemInfo(path);
            if (virtualFileSystemInfo != null)
            {

                virtualFileSystemInfo.LastWriteTimeUtc = lastWriteTimeUtc;
            }
        }

        public void SetVirtualFileSystemInfoDownloadTime(string path, DateTime lastDownloadTimeUtc)
        {
            var virtualFileSystemInfo = GetVirtualFileSystemInfo(path);
            if (virtualFileSystemInfo != null)
            {
                virtualFileSystemInfo.LastDownloadTimeUtc = lastDownloadTimeUtc;
            }
        }

        /// <summary>
        /// The parameter is used as a directory key; the indexer throws KeyNotFoundException when
        /// that directory has no entry.
        /// </summary>
        public void EnforceReEnumerationOnDirectory(string fileName, bool enforceReEnumerationOnDirectory)
        {
            _cacheDictionary[fileName.ToLower()].EnforceReEnumeration = enforceReEnumerationOnDirectory;
        }
    }
}
