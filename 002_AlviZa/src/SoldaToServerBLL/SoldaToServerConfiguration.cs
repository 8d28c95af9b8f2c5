/*
 * Carries the transfer and timeout settings a server connection uses. Instances come only from
 * Create, which rejects an out-of-range timeout before the private constructor runs. Buffer sizes
 * arrive in megabytes and are stored in bytes. Several values keep public setters and can be
 * changed after creation, while the rest stay fixed.
 */
using System;

namespace AlviZa.SoldaToServerBLL
{
  public class SoldaToServerConfiguration
  {
    public int ChecksumFailRetries { get; }

    public bool ValidateChecksumBeforeSave { get; }
    
    public bool SaveFileFirstToMemoryLaterToDisk { get; }
    
    public bool ApiWriteFile5 { get; }

    public bool SupportsOneDriveSharePointShares { get; }
   
    /// <summary>
    /// These 1 MB initializers never survive construction, because the only constructor overwrites
    /// both buffer sizes.
    /// </summary>
    public int UploadBufferSize { get; set; } = 1024 * 1024;
    
    public int DownloadBufferSize { get; set; } = 1024 * 1024;
    
    public int OperationTimeout { get; set; }
    
    public int DownloadThreadCount { get; set; } = 1;
   
    public bool OptimizeForPerformance { get; set; } = true;
    
    public bool SupportsCompression { get; set; }

    public bool IncludeOwaspHeaders { get; set; }

    public bool IsCloudFlare { get; private set; }

    private SoldaToServerConfiguration(
      int operationTimeout,
      int uploadBufferSize,
      int downloadBufferSize,
      bool validateChecksumBeforeSave,
      int checksumFailRetries,
      int downloadThreadCount, 
      bool saveFileFirstToMemoryLaterToDisk,
      bool apiWriteFile5,
      bool supportsOneDriveSharePointShares,
      bool isCloudFlare)
    {
      OperationTimeout = operationTimeout;
      // Inputs are megabytes, so 4 becomes 4,194,304 bytes. Values of 2048 or more exceed the int
      // range, and 0 gives a zero-byte buffer.
      UploadBufferSize = uploadBufferSize * 1024 * 1024;
      DownloadBufferSize = downloadBufferSize * 1024 * 1024;
      ValidateChecksumBeforeSave = validateChecksumBeforeSave;
      ChecksumFailRetries = checksumFailRetries;
      DownloadThreadCount = downloadThreadCount;
      SaveFileFirstToMemoryLaterToDisk = saveFileFirstToMemoryLaterToDisk;
      ApiWriteFile5 = apiWriteFile5;
      SupportsOneDriveSharePointShares = supportsOneDriveSharePointShares;
      IsCloudFlare = isCloudFlare;
    }

    public static SoldaToServerConfiguration Create(
      int operationTimeout,
      int uploadBufferSize,
      int downloadBufferSize,
      bool validateChecksumBeforeSave,
      int checksumFailRetries,
      int downloadThreadCount, 
      bool saveFileFirstToMemoryLaterToDisk,
      bool apiWriteFile5,
      bool supportsOneDriveSharePointShares,
      bool isCloudFlare)
    {
      const int max = 1000;
      const int min = 1;
      
      // Timeouts from 1 to 1000 inclusive pass, while 0, negatives and 1001 throw an
      // ArgumentException naming operationTimeout. Only the timeout is checked; buffer sizes,
      // retries and thread count pass through as given.
      if (operationTimeout < min || operationTimeout > max)
      {
        throw new ArgumentException($"Argument out of range. Valid range is 0-{max}", nameof(operationTimeout));
      }
      
      return new SoldaToServerConfiguration(
        operationTimeout,
        uploadBufferSize,
        downloadBufferSize,
        validateChecksumBeforeSave,
        checksumFailRetries,
        downloadThreadCount, 
        saveFileFirstToMemoryLaterToDisk,
        apiWriteFile5,
        supportsOneDriveSharePointShares,
        isCloudFlare);
    }
  }
}
