/*
 * Calls the server's v1 API with the session id given at construction. IsServerAccessible probes
 * by listing the children of the "dav" folder and treats any reply, including a session-expired
 * error, as a sign the server is reachable; LogOff ends the session and ignores one that has
 * already expired.
 */
using AlviZa.HttpClientBLL.Exceptions;
using AlviZa.HttpClientBLL;
using AlviZa.HttpClientBLL.RequestTypes;
using AlviZa.VirtualDriveBLL.Types;
using System;
using System.Collections.Generic;
using System.Web;
using AlviZa.Common;

namespace AlviZa.RaltezaServerBLL
{
    public class RaltezaServerService
    {
        private const string SessionExpiredMessage = "Session is expired!";

        private RaltezaHttpClient _client;
        private string _sessionId;

        public RaltezaServerService(RaltezaHttpClient client, string sessionId)
        {
            _client = client;
            _sessionId = sessionId;
        }

        public bool IsServerAccessible()
        {
            var queryParameters = HttpUtility.ParseQueryString(string.Empty);

            queryParameters["sessionId"] = _sessionId;
            queryParameters["path"] = "dav";
            queryParameters["skipHiddenFiles"] = "False";

            try
            {
                _client.Get<List<VirtualFileSystemInfo>>(Request.CreateRequest("v1", "folder", "GetChildren", queryParameters.ToUtf8String()));
                return true;
            }
            catch (RaltezaHttpClientException raltezaHttpClientException)
            {
                // The expired-session error is itself a server reply, so the server counts as
                // accessible; other client errors give false, and other exception types propagate.
                if (raltezaHttpClientException.Message.Contains(SessionExpiredMessage))
                {
                    return true;

                }
                return false;
            }
        }

        public void LogOff()
        {
            try
            {
                var queryParameters = HttpUtility.ParseQueryString(string.Empty);
                queryParameters["sessionId"] = _sessionId;
                _client.Get<bool>(Request.CreateRequest("v1", "user", "logoff", queryParameters.ToUtf8String()));
            }
            catch (RaltezaHttpClientException raltezaHttpClientException)
            {
                // An expired session needs no logoff, so that error is swallowed; every other
                // client error is rethrown with its original stack.
                if (raltezaHttpClientException.Message.Contains(SessionExpiredMessage))
                {
                    return;
                }

                throw;
            }
        }
    }
}
