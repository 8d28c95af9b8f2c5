/*
 * Builds a logged-in SoldaToServerService on a TestServer for tests. The constructor creates a
 * RaltezaHttpClient with its own cookie container and logs in unless a session id is given. It
 * then creates the service with the server's reported version and a fixed configuration. The
 * service shares one VirtualDriveEvents instance with the Session, so tests can subscribe to the
 * events the service raises.
 */
using System;
using System.Net.Http;
using System.Web;
using AlviZa.Common;
using AlviZa.HttpClientBLL;
using AlviZa.HttpClientBLL.RequestTypes;
using AlviZa.SoldaToServerBLL;
using AlviZa.VirtualDriveBLL;
using Newtonsoft.Json.Linq;
using SoldaTo.Tests;

namespace AlviZa.Tests
{
    /// <summary>A logged-in SoldaToServerService on the test server, built as the client builds it.</summary>
    internal class Session
    {
        public RaltezaHttpClient Client { get; }
        public string SessionId { get; }
        public VirtualDriveEvents Events { get; } = new VirtualDriveEvents();
        public SoldaToServerService Service { get; }

        public Session(TestServer server, bool apiWriteFile5 = false, string sessionId = null)
        {
            // The HttpClient is created with disposeHandler false, so disposing the client leaves
            // the handler that DebugHttpClientHandler.Instance returned open.
            Client = new RaltezaHttpClient(new HttpClient(DebugHttpClientHandler.Instance(new System.Net.CookieContainer()), false), server.BaseUrl);
            // A given sessionId skips the login and reuses that session, so two Session objects
            // can share one server session.
            SessionId = sessionId ?? LogIn(Client, server.UserName, server.Password);
            var configuration = SoldaToServerConfiguration.Create(30, 1, 1, true, 1, 1, false, apiWriteFile5, false, false);
            Service = SoldaToServerService.Create(Client, SessionId, new Version(server.Settings.ServerVersion), configuration, Events);
        }

        public static string LogIn(RaltezaHttpClient client, string userName, string password)
        {
            // Parsing an empty string gives an empty collection, and the user name and password
            // are then set into it by key.
            var query = HttpUtility.ParseQueryString(string.Empty);
            query["username"] = userName;
            query["password"] = password;
            // The Login2 reply is read as JSON, and its SessionId field, turned into a string,
            // becomes the session id.
            return client.Get<JObject>(Request.CreateRequest("v1", "user", "Login2", query.ToUtf8String()))["SessionId"].ToString();
        }
    }
}
