/*
 * Models the JSON reply to an auth request. Valid is true only when stat is exactly "OK", and
 * StatusCode is filled in after deserialization. DuoAuthFactorType holds the factor strings sent
 * with the request.
 */
using System.Web;
using System.Net;

namespace SoldaTo.Client.Windows.Desktop.BLL
{
    public class DuoAuthInlineResponse
    {
        /// <summary>
        /// Transaction id that is later passed to AuthStatus to poll for the result.
        /// </summary>
        public string txid { get; set; }
    }

    public class DuoAuthResponse
    {
        public DuoAuthInlineResponse response { get; set; }
        public string stat { get; set; }
        public bool Valid { get { if ("OK" == stat) return true; else return false; } }
        public HttpStatusCode StatusCode { get; set; }
    }

    public class DuoAuthFactorType
    {
        public static string Auto = "auto";
        public static string Push = "push";
        public static string Passcode = "passcode";
        public static string Sms = "sms";
        public static string Phone = "phone";
    }
}
