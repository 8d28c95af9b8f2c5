using System.Net;

namespace SoldaTo.Client.Windows.Desktop.Views
{
    /// <summary>
    /// The cookies of the single sign-on session, shared by the SSO windows that fill them and the
    /// server calls that send them.
    /// </summary>
    public static class CookieContainerSSO
    {
        public static CookieContainer AuthCookies { get; set; }
    }
}
