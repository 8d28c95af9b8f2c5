/*
 * Models the preauth reply: a list of devices, each with capability strings, plus a result string
 * to compare against the DuoPreAuthResultType constants. Device.ToString builds the multi-line
 * text that is logged for each device. DuoWindow matches a device's capabilities against the
 * DuoDeviceCapabilityType values to decide which buttons to enable.
 */
using System.Collections.Generic;
using System.Net;

namespace SoldaTo.Client.Windows.Desktop.BLL
{
    public class Device
    {
        public List<string> capabilities { get; set; }
        /// <summary>
        /// Id that DuoWindow matches against the combo box's selected value when the selection
        /// changes.
        /// </summary>
        public string device { get; set; }
        public string display_name { get; set; }
        public string name { get; set; }
        public string number { get; set; }
        public string type { get; set; }

        /// <summary>
        /// Appends each field only when it is non-null. Number and type have no leading space, so
        /// name "A" with number "1" gives " Name: ANumber: 1".
        /// </summary>
        public override string ToString()
        {
            string output = string.Empty;

            output += null != device ? "Device: " + device : "";
            output += null != display_name ? " Display Name: " + display_name : "";
            output += null != name ? " Name: " + name : "";
            output += null != number ? "Number: " + number : "";
            output += null != type ? "Type: " + type : "";
            output += System.Environment.NewLine;
            // Reports only whether the list exists: an empty list still prints "Has capabilities",
            // followed by no Capability lines.
            output += null != capabilities ? "Capabilities: Has capabilities" : "No Capabilities";
            output += System.Environment.NewLine;
            if (null != capabilities)
            {
                foreach (var capability in capabilities)
                output += "Capability:" + capability + System.Environment.NewLine;
            }
            return output;
        }
    }

    public class DuoPreAuthInlineResponse
    {
        public List<Device> devices { get; set; }
        public string enroll_portal_url { get; set; }
        public string result { get; set; }
        public string status_msg { get; set; }
    }

    public class DuoPreAuthResponse
    {
        public DuoPreAuthInlineResponse response { get; set; }
        public string stat { get; set; }
        public bool Valid { get { if ("OK" == stat) return true; else return false; } }
        public HttpStatusCode StatusCode { get; set; }
    }

    public class DuoPreAuthResultType
    {
        public static string Auth = "auth";
        public static string Allow = "allow";
        public static string Deny = "deny";
        public static string Enroll = "enroll";
    }

    public class DuoDeviceCapabilityType
    {
        public static string Auto = "auto";
        public static string Push = "push";
        public static string Sms = "sms";
        public static string Phone = "phone";
        public static string MobileOtp = "mobile_otp";
    }
}
