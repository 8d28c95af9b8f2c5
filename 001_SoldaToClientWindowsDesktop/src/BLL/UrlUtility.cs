using System.Web;

namespace SoldaTo.Client.Windows.Desktop.BLL
{
    /// <summary>
    /// Decodes the URL-encoded paths and names the server returns.
    /// </summary>
    public static class UrlUtility
    {
        public static string UrlDecode(string value)
        {
            return HttpUtility.UrlDecode(value);
        }
    }
}
