namespace SoldaTo.Client.Windows.Desktop.Services.UpdateClientService.BLL
{
    /// <summary>
    /// Starts the client's update, where one is allowed (UpdateClientServiceOn) or not (UpdateClientServiceOff).
    /// </summary>
    public interface IUpdateClientService
    {
        void UpdateClient();
    }
}
