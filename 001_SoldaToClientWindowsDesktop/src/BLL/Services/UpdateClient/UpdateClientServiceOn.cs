using SoldaTo.Client.Windows.Desktop.BLL.Services.UpdateClient.Models;
using SoldaTo.Client.Windows.Desktop.Services.UpdateClientService.BLL;
using System;
using System.Reflection;
using SoldaTo.Client.Windows.Desktop.BLL.Services.UpdateClient.BLL;

namespace SoldaTo.Client.Windows.Desktop.BLL.Services.UpdateClient
{
    public class UpdateClientServiceOn : IUpdateClientService
    {
        #region Fields

        private readonly SystemServiceController _systemServiceController;

        #endregion

        #region Constructors

        public UpdateClientServiceOn()
        {
            _systemServiceController = new SystemServiceController();
        }

        #endregion

        #region Methods

        public void UpdateClient()
        {
            MsiInstaller msiInstaller = MsiInstaller.Create(@"C:\ProgramData\Dalradex\Client\UpdateService\installer.msi");

            if (msiInstaller.Version > Assembly.GetExecutingAssembly().GetName().Version)
            {
                _systemServiceController.Install();
            }
        }

        #endregion

    }
}
