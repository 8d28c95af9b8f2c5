/*
 * Models the reply to a check call. Valid is true only when stat is exactly "OK", code and message
 * are logged only when present, and StatusCode is set after deserialization.
 */
using System.Net;

namespace SoldaTo.Client.Windows.Desktop.BLL
{
    public class DuoCheckInlineResponse
    {
        public int time { get; set; }
    }

    public class DuoCheckResponse
    {
        public DuoCheckInlineResponse response { get; set; }
        public string code { get; set; }
        public string message { get; set; }
        public string stat { get; set; }
        public bool Valid { get { if ("OK" == stat) return true; else return false; } }
        public HttpStatusCode StatusCode { get; set; }
    }
}
