/*
 * Runs one CBFS connection through the life of a virtual storage: initialize and create storage,
 * mount media, add a mounting point, remove it, and unmount. CbfsService.Mount calls these methods
 * in that order. Each method catches any exception and returns an OperationResult<bool> with
 * Success and Result set to false and the exception text in Message. On success Message is left
 * unset. The stored mounting point ties AddMountingPoint to DeleteMountingPoint, so removal
 * targets the path most recently passed to AddMountingPoint, or an empty string if none was
 * passed.
 */
using callback.CBFSConnect;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using SoldaTo.Client.Windows.Desktop.ElleVio.Utilities;
using System;

namespace SoldaTo.Client.Windows.Desktop.BLL.CallBackFileSystemBLL
{
    public class MountService
    {
        private const string ApplicationGuid = "{3DF4EED5-7CEE-422B-8933-4A9AF145B60B}";
        private const int MountingPointFlags = 0x40001;

        /// <summary>
        /// This instance belongs to this object. The options set in the constructor are fixed
        /// before Initialize runs in CreateStorage.
        /// </summary>
        private CBFS mCBFSConn;
        private string _mountingPoint;

        public MountService()
        {
            _mountingPoint = string.Empty;

            mCBFSConn = new CBFS
            {
                RuntimeLicense = MwdConstants.RuntimeLicense,
                Tag = 1,
                SerializeAccess = true,
                FireAllOpenCloseEvents = true,
                MetadataCacheEnabled = true,
                UseShortFileNames = false,
                UseCaseSensitiveFileNames = false,
            };
        }

        public OperationResult<bool> CreateStorage()
        {
            var result = new OperationResult<bool>();

            try
            {
                // Initialize must succeed before storage is created. If it throws, CreateStorage
                // is skipped and its message is returned.
                mCBFSConn.Initialize(ApplicationGuid);
                mCBFSConn.CreateStorage();

                result.Result = true;
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Result = false;
                result.Message = ex.Message;
            }

            return result;
        }

        public OperationResult<bool> Mount()
        {
            var result = new OperationResult<bool>();

            try
            {
                mCBFSConn.MountMedia(0);

                result.Result = true;
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Success = false;
                result.Message = ex.Message;
            }

            return result;
        }

        public OperationResult<bool> AddMountingPoint(string mountingPoint)
        {
            // The path is stored before the call, so DeleteMountingPoint targets it even if adding
            // it fails.
            _mountingPoint = mountingPoint;
            var result = new OperationResult<bool>();
            try
            {
                mCBFSConn.AddMountingPoint(_mountingPoint, MountingPointFlags, 0);
                result.Result = true;
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Success = false;
                result.Message = ex.Message;
            }

            return result;
        }

        public OperationResult<bool> DeleteMountingPoint()
        {
            var result = new OperationResult<bool>();

            try
            {
                // Uses the stored path and the same flags that AddMountingPoint used.
                mCBFSConn.RemoveMountingPoint(0, _mountingPoint, MountingPointFlags, 0);
                result.Result = true;
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Success = false;
                result.Message = ex.Message;
            }

            return result;
        }

        public OperationResult<bool> Unmount()
        {
            var result = new OperationResult<bool>();

            try
            {
                mCBFSConn.UnmountMedia(true);
                result.Result = true;
                result.Success = true;

            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Success = false;
                result.Message = ex.Message;
            }

            return result;
        }
    }
}
