/*
 * Looks through the services installed on the machine and sends custom command 128 to the one
 * named by SERVICE_NAME. If no service has that name, it does nothing.
 */
using System.ServiceProcess;

namespace SoldaTo.Client.Windows.Desktop.BLL.Services.UpdateClient.BLL
{
    public class SystemServiceController
    {
        #region Fields

        private const string SERVICE_NAME = @"SoldaToUpdateService";
        #endregion

        #region Methods

        public void Install()
        {
            var services = ServiceController.GetServices();
            foreach (var service in services)
            {
                // The comparison is ordinal and case-sensitive, so a service registered with
                // different casing is skipped.
                if (service.ServiceName == SERVICE_NAME)
                {
                    var sc = new ServiceController(SERVICE_NAME);
                    sc.ExecuteCommand(128);
                }
            }
        }

        #endregion
    }
}
