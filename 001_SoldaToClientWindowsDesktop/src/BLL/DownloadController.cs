/*
 * Keeps a list of download managers and forwards reads, download starts and removal to the first
 * one whose FileName equals the given name. Each lookup is a linear scan, so with duplicate names
 * only the earliest manager is reached. Removal frees the manager's memory before taking it out of
 * the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlviZa.LogServiceBLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.RaltezaDownloadManager.Manager;

namespace SoldaTo.Client.Windows.Desktop.BLL
{
    public class DownloadController
    {
        /// <summary>
        /// Insertion order is kept, and nothing stops two managers from sharing a FileName.
        /// </summary>
        List<IDownloadManager> _downloadManagerList;

        public int Count => _downloadManagerList.Count;

        public DownloadController()
        {
            _downloadManagerList = new List<IDownloadManager>();
        }

        public void AddDownloadManager(IDownloadManager downloadManager)
        {
            _downloadManagerList.Add(downloadManager);
        }

        public IDownloadManager GetDownloadManager(string fileName)
        {
            return _downloadManagerList.FirstOrDefault(x => x.FileName == fileName);
        }

        public bool ExistsDownloadManager(string fileName)
        {
            return _downloadManagerList.Exists(x => x.FileName == fileName);
        }

        /// <summary>
        /// Returns null when no manager matches, unlike Download, which throws in that case.
        /// </summary>
        public byte[] Read(string fileName, long position, int bytesToRead)
        {
            IDownloadManager downloadManager = _downloadManagerList.FirstOrDefault(d => d.FileName == fileName);
            if (downloadManager == null)
            {
                return null;
            }

            return downloadManager.Read(position, bytesToRead);
        }

        /// <summary>
        /// Passes the target path and thread count to the matched manager unchanged.
        /// </summary>
        public void Download(string fileName, string fullFileName, int threadCount)
        {
            var downloadManager = _downloadManagerList.FirstOrDefault(d => d.FileName == fileName);
            if (downloadManager == null)
            {
                throw new Exception("Can not find download manager for that file");
            }

            downloadManager.Download(fullFileName, threadCount);
        }

        public void RemoveDownloadManager(string fileName)
        {
            var downloadManager = _downloadManagerList.FirstOrDefault(d => d.FileName == fileName);
            if (downloadManager == null)
            {
                return;
            }

            // Stays -1 only if IndexOf is never reached or finds nothing. Once it is set, the
            // entry is removed even if FreeMemory throws, because the catch only logs.
            int position = -1;

            try
            {
                position = this._downloadManagerList.IndexOf(downloadManager);
                _downloadManagerList[position].FreeMemory(true);
                _downloadManagerList[position] = null;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "");
            }

            if (position != -1)
            {
                // RemoveAt shifts every later entry down by one index.
                _downloadManagerList.RemoveAt(position);
            }
        }
    }
}
