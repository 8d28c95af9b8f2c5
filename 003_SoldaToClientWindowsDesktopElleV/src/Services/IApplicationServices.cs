/*
 * Bundles the paths, utility and server services behind one interface, so code that needs them can
 * take a single dependency.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.Services.AppPathsServiceBLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Services.UtilityServiceBLL;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services {
    public interface IApplicationServices {
        IAppPathsService AppPathsService { get; }
        IUtilityService UtilityService { get; }
        IRaltezaServerService RaltezaServerService { get; }
    }
}
