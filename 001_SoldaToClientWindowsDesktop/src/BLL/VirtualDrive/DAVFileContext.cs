/*
 * Holds the state of one open file on the virtual drive: a FileStream over a local file, the
 * access, share and desired-access modes, the attributes, a URL, a local path and a reference
 * count. Acquire raises the count and Release lowers it. Only when the count is zero and canFree
 * is true does Release stop any active download for the given name, close the stream and delete
 * the file under it. ReleaseResources closes and deletes without looking at the count, and
 * FileLockController calls it when a watched process exits. Changed, HasDownloadError and
 * IsLocallyCreated are only stored here, for other code to read.
 */
using System;
using System.IO;
using AlviZa.LogServiceBLL;

namespace SoldaTo.Client.Windows.Desktop.BLL.VirtualDrive
{
    public class DAVFileContext
    {
        public DAVFileContext()
        {
            _tempFilePath = "";
        }

        /// <summary>
        /// Each Acquire needs a matching Release before Release with canFree set will free the
        /// stream.
        /// </summary>
        public void Acquire()
        {
            _counter = _counter + 1;
        }

        /// <summary>
        /// Ignores Counter entirely. The path is captured first so the file can still be deleted
        /// after the stream is closed. A failed delete is logged and not thrown.
        /// </summary>
        public void ReleaseResources()
        {
            if (_Stream != null)
            {
                string path = _Stream.Name;
                                
                _Stream.Close();
                                
                if (File.Exists(path))
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex, "");
                    }
                }
            }
        }

      /// <summary>
      /// Shorthand that permits freeing and passes an empty file name to the download check.
      /// </summary>
      public bool Release(IntPtr context)
      { 
        return Release(context, true, ""); 
      }
      /// <summary>
      /// The count is decremented but never taken below zero, and resources are freed only when it
      /// reaches zero. Example: with the counter at 2, a call leaves it at 1 and returns false; the
      /// next call brings it to 0, closes the stream, deletes the file and returns true. A call
      /// made at 0 stays at 0 and frees again. The method returns false while the count is
      /// positive, when canFree is false, or after any caught exception; it returns true at zero
      /// even if there was no stream.
      /// </summary>
      public bool Release(IntPtr context, bool canFree, string fileName)
        {
          try
          {
            if (_counter != 0)
            {
              _counter = _counter - 1;
            }

            if (_counter == 0)
            {
              if (canFree)
              {
                if (_Stream != null)
                {
                  string path = _Stream.Name;

                  if (_Stream != null)
                  {
                    // A download of fileName that is still running is stopped before the stream is
                    // closed and its file removed.
                    if (FilesCache.FileIsDownloading(fileName))
                    {
                      FilesCache.StopDownload(fileName);
                    }

                    _Stream.Close();                    
                  }

                  // Delete errors are logged and do not change the true result.
                  if (File.Exists(path))
                  {
                    try
                    {
                      File.Delete(path);
                    }
                    catch (Exception ex)
                    {
                      Log.LogException(ex, "");
                    }
                  }
                }
                return true;
              }
              return false;
            }
            else
            {
              return false;
            }
          }
          catch(Exception ex)
          {
            Log.LogException(ex, "");
            return false;
          }
        }

        public FileStream Stream
        {
            get
            {
                return this._Stream;
            }
            set
            {
                this._Stream = value;
            }
        }

        public bool Changed
        {
            get
            {
                return _Changed;
            }
            set
            {
                _Changed = value;
            }
        }

        public int AccessMode
        {
            get
            {
                return _accessMode;
            }
            set
            {
                _accessMode = value;
            }
        }

        public int ShareMode
        {
            get
            {
                return _shareMode;
            }
            set
            {
                _shareMode = value;
            }
        }

        public int DesiredAccess
        {
            get
            {
                return _desiredAccess;
            }
            set
            {
                _desiredAccess = value;
            }
        }

        public int Attributes
        {
            get
            {
                return _attributes;
            }
            set
            {
                _attributes = value;
            }
        }

        public bool HasDownloadError
        {
            get
            {
                return _hasDownloadError;
            }
            set
            {
                _hasDownloadError = value;
            }
        }

        /// <summary>
        /// Read-only from outside; only Acquire, Release and DecrementCounter change it.
        /// </summary>
        public int Counter
        {
            get
            {
                return _counter;
            }
        }

        public string URL
        {
            get
            {
                return _url;
            }
            set
            {
                _url = value;
            }
        }

        public string Local
        {
            get
            {
                return _local;
            }
            set
            {
                _local = value;
            }
        }

        /// <summary>
        /// True when bit 0x0010 is set in Attributes.
        /// </summary>
        public bool IsDirectory
        {
            get
            {
                return (_attributes & 0x0010) != 0;
            }
        }

        /// <summary>
        /// True when bit 0x0400 is set in Attributes.
        /// </summary>
        public bool IsSymLink
        {
            get
            {
                return (_attributes & 0x0400) != 0;
            }
        }

        public string TempFilePath
        {
            get
            {
                return _tempFilePath;
            }
            set
            {
                _tempFilePath = value;
            }
        }

        public bool IsLocallyCreated
        {
            get 
            { 
                return _isLocallyCreated;
            }
            set
            {
                _isLocallyCreated = value;
            }
        }

        string _tempFilePath;

        int _accessMode;
        int _desiredAccess;
        int _shareMode;
        int _attributes;
        int _counter;
        string _url;
        string _local;
        FileStream _Stream;
        bool _Changed;
        bool _hasDownloadError;        
        bool _isLocallyCreated = false;



        /// <summary>
        /// Lowers the count without freeing the stream and without the zero check that Release
        /// makes.
        /// </summary>
        internal void DecrementCounter()
        {
            _counter--;            
        }
    }
}
