/*
 * Models the JSON reply to a status poll. Valid is true only when stat is exactly "OK", and
 * StatusCode is copied from the HTTP call after deserialization. Callers compare result with the
 * Allow, Deny and Waiting constants below.
 */
using System.Net;

namespace SoldaTo.Client.Windows.Desktop.BLL
{
    public class DuoAuthStatusInlineResponse
    {
        public string result { get; set; }
        public string status { get; set; }
        public string status_msg { get; set; }
    }

    public class DuoAuthStatusResponse
    {
        public DuoAuthStatusInlineResponse response { get; set; }
        public string stat { get; set; }
        public bool Valid { get { if ("OK" == stat) return true; else return false; } }
        public HttpStatusCode StatusCode { get; set; }
    }

    public class DuoAuthResultType
    {
        public static string Allow = "allow";
        public static string Deny = "deny";
        public static string Waiting = "waiting";
    }
}
