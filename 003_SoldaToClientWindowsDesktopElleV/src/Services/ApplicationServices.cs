/*
 * Bundles the four client services behind IApplicationServices. The constructor creates one
 * concrete instance of each. The read-only properties hand out those same instances for as long as
 * this object lives.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.Services.AppPathsServiceBLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Services.FileServiceBLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Services.UtilityServiceBLL;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services {
    public class ApplicationServices : IApplicationServices {
        private IAppPathsService _applicationPathsService;
        private IUtilityService _utilityService;
        private IRaltezaServerService _raltezaServerService;
        private IFileService _fileService;

        public ApplicationServices() {
            _applicationPathsService = new SoldaToPathsService();
            _utilityService = new UtilityService();
            // Built with the parameterless constructor, so its Server property stays null until
            // InitializeService is called with a server URL and cookie container.
            _raltezaServerService = new RaltezaServerService();
            _fileService = new FileServiceBLL.FileService();
        }

        public IAppPathsService AppPathsService {
            get {
                return _applicationPathsService;
            }
        }

        public IUtilityService UtilityService {
            get {
                return _utilityService;
            }
        }

        public IRaltezaServerService RaltezaServerService {
            get {
                return _raltezaServerService;
            }
        }

        public IFileService FileService {
            get {
                return _fileService;
            }
        }
    }
}
