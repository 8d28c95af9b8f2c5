/*
 * Downloads one remote file to a local path, reusing an existing copy when its MD5 matches a
 * checksum published beside the remote file. Download retries _download when a transfer reports an
 * error. _download checks the local copy, then starts an asynchronous WebClient transfer and polls
 * until the completion handler sets FileDownloaded, pumping Windows Forms messages so progress and
 * completion events can run. The two event handlers share state with the polling loop through the
 * private flags and progressPercentage. A cancel request from OutstandingOperation is passed on to
 * the WebClient both in the loop and in the progress handler.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SoldaTo.Installer.Offline.BLL
{
    public class Downloader
    {
        string url;        
        string localFile;
        /// <summary>
        /// Last percentage shown on the progress bar; it is reset to 0 before each transfer and
        /// used to throttle message updates.
        /// </summary>
        int progressPercentage;
        /// <summary>
        /// Set only by WebClient_DownloadFileCompleted and read by the polling loop in _download;
        /// all three flags are cleared before each transfer.
        /// </summary>
        private bool FileDownloaded;
        private bool FileDownloadCancelled;
        private bool FileDownloadError;

        public Downloader(string url, string localFile)
        {
            this.url = url;            
            this.localFile = localFile;
        }

        /// <summary>
        /// Hashes the whole file and returns it as uppercase hex, two characters per byte, so the
        /// 16-byte MD5 digest becomes a 32-character string.
        /// </summary>
        private string Md5Checksum(string filename)
        {
            string result = "";
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(filename))
                {
                    byte[] r = md5.ComputeHash(stream);
                    int i;
                    StringBuilder sb = new StringBuilder(r.Length);
                    for (i = 0; i < r.Length; i++)
                    {
                        sb.Append(r[i].ToString("X2"));
                    }
                    result = sb.ToString();
                }
            }

            return result;
        }

        /// <summary>
        /// Derives the checksum URL by swapping the extension for "-md5.txt", e.g. ".../pkg.zip"
        /// becomes ".../pkg-md5.txt", and returns the downloaded text decoded as UTF-8; any other
        /// extension throws.
        /// </summary>
        private string DownloadAndReadMd5Checksum()
        {
            string md5chksumURL;
            if (url.EndsWith(".zip"))
            {
                md5chksumURL = url.Replace(".zip", "-md5.txt");
            }
            else if (url.EndsWith(".cab"))
            {
                md5chksumURL = url.Replace(".cab", "-md5.txt");
            }
            else if(url.EndsWith(".exe"))
            {
                md5chksumURL = url.Replace(".exe", "-md5.txt");
            }
            else
            {
                throw new Exception("DownloadAndReadMd5Checksum, Unsuported file: " + url);
            }

            var client = new WebClient();
            byte[] data = client.DownloadData(md5chksumURL); 
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Returns true only when the local file exists and its hash matches the remote checksum; a
        /// mismatching local file is deleted, so the download that follows starts from nothing.
        /// </summary>
        private bool IsAlreadyDownloaded()
        {
            bool isAlreadyDownloaded = false;

            if (File.Exists(localFile))
            {
                string remoteMd5CheckSum = DownloadAndReadMd5Checksum();
                string localFileMd5CheckSum = Md5Checksum(localFile);

                // Case-insensitive comparison, so the remote checksum may be written in lowercase
                // hex even though Md5Checksum produces uppercase.
                isAlreadyDownloaded = String.Compare(remoteMd5CheckSum, localFileMd5CheckSum, true) == 0;

                if (!isAlreadyDownloaded)
                {
                    File.Delete(localFile);
                }
            }

            return isAlreadyDownloaded;
        }

        public bool Download()
        {
            return Download(false);
        }

        /// <summary>
        /// Outcome of one attempt: Downloaded is the overall success, while Error alone decides
        /// whether Download retries.
        /// </summary>
        private class DownloadResponse
        {
            public bool Downloaded;
            public bool Cancelled;
            public bool Error;

            public DownloadResponse(bool downloaded) : this(downloaded, false, false)
            {
            }

            public DownloadResponse(bool downloaded, bool cancelled, bool error)
            {
                this.Downloaded = downloaded;
                this.Cancelled = cancelled;
                this.Error = error;
            }
        }

        /// <summary>
        /// Runs one attempt, either reusing a verified local copy or transferring the file and
        /// waiting for it; any exception is logged and returned as not downloaded with Error false.
        /// </summary>
        private DownloadResponse _download(bool overwriteLocalFile)
        {
            DownloadResponse ret;

            try
            {
                // Deleting first makes IsAlreadyDownloaded return false, forcing a fresh transfer.
                if (overwriteLocalFile && File.Exists(localFile))
                {
                    File.Delete(localFile);
                }

                if (IsAlreadyDownloaded())
                {
                    ret = new DownloadResponse(true);
                }
                else
                {
                    ProgressBar.NextStep($"Downloading file - {Path.GetFileNameWithoutExtension(localFile)}");

                    // Case-sensitive prefix test; a file still present under that root is removed
                    // before the transfer writes to it.
                    if (localFile.StartsWith(@"c:\Dalradex\") && File.Exists(localFile))
                    {
                        File.Delete(localFile);
                    }

                    // Cleared before starting, because the loop below waits on FileDownloaded and
                    // the handlers set these flags asynchronously.
                    FileDownloaded = false;
                    FileDownloadCancelled = false;
                    FileDownloadError = false;
                    progressPercentage = 0;

                    var client = new WebClient();
                    client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClient_DownloadProgressChanged);
                    client.DownloadFileCompleted += new AsyncCompletedEventHandler(WebClient_DownloadFileCompleted);

                    OutstandingOperation.Start();
                    client.DownloadFileAsync(new Uri(url), localFile);
                    // FileDownloaded is set by the completion handler whether the transfer
                    // succeeded, failed or was cancelled, so this loop always ends once the
                    // WebClient completes; DoEvents lets that handler run while this thread waits,
                    // and it polls every 500 ms.
                    while (!FileDownloaded)
                    {
                        if (OutstandingOperation.CancelRequest)
                        {
                            client.CancelAsync();
                            OutstandingOperation.CancelRequestConfirmation();
                        }

                        Application.DoEvents();
                        Thread.Sleep(500);
                    }
                    OutstandingOperation.Stop();

                    Trace.TraceInformation("_download: {0} -> {1}, downloaded: {2}, cancelled: {3}, error: {4}", url, localFile, FileDownloaded, FileDownloadCancelled, FileDownloadError);
                    // Success needs completion without cancellation or error, e.g. a cancelled
                    // transfer gives Downloaded false, Cancelled true.
                    ret = new DownloadResponse(FileDownloaded && !FileDownloadCancelled && !FileDownloadError, FileDownloadCancelled, FileDownloadError);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                ret = new DownloadResponse(false);
            }

            return ret;
        }

        /// <summary>
        /// Makes one attempt and, while it reports an error, up to three more, so _download runs at
        /// most four times; only the last attempt's result is returned.
        /// </summary>
        public bool Download(bool overwriteLocalFile)
        {
            // Try to download the file, if not try retries
            DownloadResponse u = _download(overwriteLocalFile);

            if (u.Error)
            {
                int curr_retries = 0;

                while (u.Error && curr_retries < 3)
                {
                    curr_retries ++;
                    u = _download(overwriteLocalFile);
                }
            }

            return u.Downloaded;
        }

        /// <summary>
        /// Also forwards a pending cancel request, since it runs while the transfer is active.
        /// </summary>
        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            try
            {
                var client = (WebClient)sender;
                if (OutstandingOperation.CancelRequest)
                {
                    client.CancelAsync();
                    OutstandingOperation.CancelRequestConfirmation();
                }

                string fileName = Path.GetFileNameWithoutExtension(localFile);
                // Updates the message only when progress rises by more than 5 points, e.g. from 0
                // to 6 it updates, from 0 to 5 it does not.
                if (e.ProgressPercentage - progressPercentage > 5)
                {
                    progressPercentage = e.ProgressPercentage;
                    ProgressBar.UpdateMessage($"Downloading file - {fileName} - {progressPercentage.ToString()}%");
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
            }
        }

        /// <summary>
        /// Records the outcome for the polling loop in _download; FileDownloaded is set last, after
        /// the error and cancel flags.
        /// </summary>
        private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            FileDownloadError = e.Error != null;
            FileDownloadCancelled = e.Cancelled;
            FileDownloaded = true;

            if (e.Error != null)
            {
                Log.LogException($"Download error: {url}");
                Log.LogException(e.Error);
            }
        }
    }
}
