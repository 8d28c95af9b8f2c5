/*
 * Checks the ElleVio server service against the test server: reading the login configuration, its
 * failure when nothing answers, and fetching the login page with its logo.
 */
using System.Net;
using SoldaTo.Client.Windows.Desktop.ElleVio.Services;
using SoldaTo.Client.Windows.Desktop.ElleVio.Web;
using SoldaTo.Tests;
using Xunit;

namespace ElleVio.Tests
{
    /// <summary>
    /// Jobs 2 and 3, against the server replacement.
    /// </summary>
    public class ServerTests
    {
        [Fact]
        public void LoginConfigurationIsReadFromTheServer()
        {
            using (var server = TestServer.Start())
            {
                // Each server setting maps to a field of Result. RequiresEmailAsUsername is read
                // back as EmailRequired, and ADFS is left at false.
                server.Settings.SupportedAuths.SAMLEnabled = true;
                server.Settings.SupportedAuths.SAMLRequired = true;
                server.Settings.RequiresEmailAsUsername = true;
                server.Settings.SupportsMultipleDriveLetters = false;
                var services = new ApplicationServices();
                services.RaltezaServerService.InitializeService(server.BaseUrl, new CookieContainer());

                var configuration = services.RaltezaServerService.Server.GetLoginConfigurationModel();

                // On failure the service's message becomes the assert's text.
                Assert.True(configuration.Success, configuration.Message);
                Assert.True(configuration.Result.SAMLEnabled);
                Assert.True(configuration.Result.SAMLRequired);
                Assert.False(configuration.Result.ADFSEnabled);
                Assert.True(configuration.Result.EmailRequired);
                Assert.False(configuration.Result.SupportsMultipleDriveLetters);
            }
        }

        [Fact]
        public void LoginConfigurationFailsWhenTheServerIsGone()
        {
            string url;
            using (var server = TestServer.Start())
            {
                // Only the address is kept. Once the server is disposed, nothing answers at it.
                url = server.BaseUrl;
            }
            var services = new ApplicationServices();
            services.RaltezaServerService.InitializeService(url, new CookieContainer());

            var configuration = services.RaltezaServerService.Server.GetLoginConfigurationModel();

            Assert.False(configuration.Success);
            // Even on failure Result is not null, so callers can read its fields without a null
            // check.
            Assert.NotNull(configuration.Result);
        }

        [Fact]
        public void LoginPageAndItsLogoAreFetched()
        {
            using (var server = TestServer.Start())
            {
                var html = new HTML();

                Assert.True(html.Fetch(server.BaseUrl + "Account/Login"));
                // The logo must be inlined in the page as base64 data, not linked by address.
                Assert.Contains(html.GetImages(), image => image.Contains("id=\"LogoImage\"") && image.Contains("base64,"));
                // Fetch returns false for a page the server does not have.
                Assert.False(html.Fetch(server.BaseUrl + "no/such/page"));
            }
        }
    }
}
