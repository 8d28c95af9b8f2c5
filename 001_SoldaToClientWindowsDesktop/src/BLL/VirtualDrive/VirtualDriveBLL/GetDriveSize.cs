/*
 * Caches drive-size figures for one root drive, fetched from the server through MwdServer. Execute
 * returns the cached OperationResult and calls the server again only when at least 60 seconds have
 * passed since the last fetch and no more than three consecutive failures are counted. Each fetch,
 * good or bad, restarts the 60-second wait.
 */
using System;
using AlviZa.LogServiceBLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;

namespace SoldaTo.Client.Windows.Desktop.BLL.VirtualDrive.VirtualDriveBLL
{
    /// <summary>
    /// This class retrieves free size of the drive.
    /// </summary>
    public class GetDriveSize
    {
        private DateTime _lastTimeDriveSizeWasFetched;
        private MwdServer _mwdServer;
        private const int REFRESH_INTERVAL = 60;
        private OperationResult<DriveInfo> _result;
        private string _rootDrive = string.Empty;
        private int _totalNumberOfErrors = 0;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="mwdServer">Server connection</param>
        /// <param name="rootDrive">Drive to check the size</param>
        public GetDriveSize(MwdServer mwdServer, string rootDrive)
        {
            // MinValue makes the elapsed time very large, so the first Execute always fetches.
            _lastTimeDriveSizeWasFetched = DateTime.MinValue;
            _mwdServer = mwdServer;
            _rootDrive = rootDrive;
            _result = new OperationResult<DriveInfo>();
            _result.Message = string.Empty;
            _result.Success = false;
            _result.Result = new DriveInfo();
            _result.Result.FreeBytesAvailable = 0;
            _result.Result.TotalNumberOfBytes = 0;
            _result.Result.TotalNumberOfFreeBytes = 0;
        }

        /// <summary>
        /// Retrieves a drive size.
        /// </summary>
        /// <returns>Operation result with disk size info.</returns>
        public OperationResult<DriveInfo> Execute()
        {
            // Errors count up on each failure and reset on success. Fetches run while the count is
            // 0 to 3, so after four failures in a row it stays at 4 and Execute keeps returning
            // the last failed result.
            if ((DateTime.Now - _lastTimeDriveSizeWasFetched).TotalSeconds >= REFRESH_INTERVAL && _totalNumberOfErrors <= 3)
            {
                _result = _mwdServer.ServerCall<OperationResult<DriveInfo>>(delegate () {
                    return _mwdServer.GetDriveSize(_rootDrive);
                });
                if (!_result.Success) _totalNumberOfErrors++;
                else _totalNumberOfErrors = 0;

                _lastTimeDriveSizeWasFetched = DateTime.Now;
            }

            return _result;
        }
    }
}
