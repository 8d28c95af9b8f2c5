/*
 * Holds a transaction id and a session id for a status query.
 */
namespace SoldaTo.Client.Windows.Desktop.BLL
{
    public class DuoAuthStatusRequestParameters
    {
        public string txid { get; set; }
        public string sessionId { get; set; }
    }
}
