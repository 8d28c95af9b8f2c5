/*
 * Holds a session id and its hash as two plain strings.
 */
namespace SoldaTo.Client.Windows.Desktop.BLL
{
    public class DuoResponse
    {
        public string SessionId { get; set; }
        public string SessionIdHash { get; set; }
    }
}
