/*
 * Keeps at most one FileDownloader per file path in a concurrent dictionary, so callers asking for
 * the same path share one downloader. GetOrAdd builds a downloader from the length and last write
 * time in the cached virtual file system info. It hands the downloader the read function and
 * DownloadComplete as its completion callback. When a download finishes, the callback removes the
 * entry. Remove and RemoveAll instead cancel a downloader with MarkAsDone and drop it.
 */
using AlviZa.CachingServiceBLL;
using AlviZa.CachingServiceBLL.Exceptions;
using AlviZa.LogServiceBLL;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace AlviZa.FileTransferBLL.DownloadBLL
{
    public class DownloadController
    {
        private readonly ConcurrentDictionary<string, FileDownloader> _fileDownloadList;
        readonly CachingService _cachingService;
        private readonly Func<string, long, long, TimeSpan, byte[]> _readFileFunc;
       
        public DownloadController(Func<string, long, long, TimeSpan, byte[]> readFileFunc, CachingService cachingService)
        {
            _fileDownloadList = new ConcurrentDictionary<string, FileDownloader>();
            _readFileFunc = readFileFunc;
            _cachingService = cachingService;
        }

        public FileDownloader Get(string filePath)
        {
            if (_fileDownloadList.TryGetValue(filePath, out var fileDownloader))
            {
                return fileDownloader;
            }
            return null;
        }

        public FileDownloader GetOrAdd(string filePath, Stream fileStream, string providerType)
        {
            // ConcurrentDictionary may run this factory more than once when two callers race on
            // the same path, but only one result is stored and returned to both. If the cache has
            // no info for the path, the exception propagates and no entry is added.
            return _fileDownloadList.GetOrAdd(filePath, (path) =>
            {
                if (_cachingService.GetVirtualFileSystemInfo(filePath, out var virtualFileSystemInfo))
                {
                    var fileDownloadModel = FileDownloadModel.Create(filePath, virtualFileSystemInfo.Length, virtualFileSystemInfo.LastWriteTimeUtc, fileStream, providerType);
                    return FileDownloader.Create(fileDownloadModel, _readFileFunc, DownloadComplete);
                }

                throw VirtualFileSystemInfoNotFoundException.Create(filePath);
            });
        }

        public bool Remove(string fileName)
        {
            if (_fileDownloadList.TryRemove(fileName, out var fileDownloader))
            {
                fileDownloader?.MarkAsDone();
                return true;
            }
            return false;
        }

        public void RemoveAll()
        {
            // Keys are collected during enumeration and removed afterwards, so each enumerated
            // downloader is marked done before it leaves the list; entries added after enumeration
            // stay.
            var keysToRemove = new List<string>();
            foreach (var file in _fileDownloadList)
            {
                keysToRemove.Add(file.Key);
                file.Value?.MarkAsDone();
            }

            foreach (var key in keysToRemove)
            {
                _fileDownloadList.TryRemove(key, out _);
            }
        }

        private void DownloadComplete(string fileName, bool succeeded)
        {
            if (Log.IsDetailed())
                Log.LogInformation($"DownloadComplete, fileName: {fileName}, succeeded: {succeeded}");

            // A failed download leaves LastDownloadTimeUtc unchanged; a successful one sets it
            // equal to the current LastWriteTimeUtc held in the cache.
            if (succeeded && _cachingService.GetVirtualFileSystemInfo(fileName, out var virtualFileSystemInfo))
            {
                virtualFileSystemInfo.LastDownloadTimeUtc = virtualFileSystemInfo.LastWriteTimeUtc;
            }

            // The finished downloader leaves the list without MarkAsDone: cancelling it would make a
            // read still waiting on it return no data although every chunk is in the cache stream.
            _fileDownloadList.TryRemove(fileName, out _);
        }
    }
}
