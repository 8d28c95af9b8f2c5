/*
 * Exposes one drive's services and features together through a single object. Both parts are
 * supplied by the caller and stored as given, and the class adds no behavior of its own. Changing
 * a service or feature therefore means building new VirtualDriveServices or VirtualDriveFeatures
 * instances.
 */
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.AllowedFileTypesFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.BlockedFileTypesFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.CallbackController;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.DirectoryEnumerationFilter;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.ExceedsAllowedFileOperationsFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.LogBlockedFilesFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.MaximumAllowedFileSizeFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.OfflineFileTypesFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.ServerCallExceptionHandlerFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveBlockedFileTypesFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Services.FileProcessServiceBLL;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService;


    public class VirtualDriveService
    {
        private readonly VirtualDriveServices _virtualDriveServices;
      private readonly VirtualDriveFeatures _virtualDriveFeatures;
        /// <summary>
        /// Read-only accessors over readonly fields, so neither bundle can be replaced after
        /// construction.
        /// </summary>
        public VirtualDriveServices Services => _virtualDriveServices;
      public VirtualDriveFeatures Features => _virtualDriveFeatures;
        
        /// <summary>
        /// Stores both arguments without checking them.
        /// </summary>
        public VirtualDriveService(VirtualDriveServices virtualDriveServices, VirtualDriveFeatures virtualDriveFeatures)
        {
            _virtualDriveServices = virtualDriveServices;   
          _virtualDriveFeatures = virtualDriveFeatures;
        }
    }
