/*
 * Abstract base for callback actions. It holds the drive configuration and the drive service
 * passed to the constructor and exposes both read-only to subclasses through protected properties.
 * Both fields are readonly, so they cannot change after construction.
 */
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks
{
    public abstract class BaseAction
    {
        private readonly VirtualDriveConfiguration _virtualDriveConfiguration;
        private readonly VirtualDriveService _virtualDriveService;
        protected VirtualDriveConfiguration VirtualDriveConfiguration => _virtualDriveConfiguration;

        protected VirtualDriveService VirtualDriveService => _virtualDriveService;

        public BaseAction(VirtualDriveConfiguration virtualDriveConfiguration, VirtualDriveService virtualDriveService)
        {
            _virtualDriveConfiguration = virtualDriveConfiguration;
            _virtualDriveService = virtualDriveService;
        }
    }
}
