using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AlviZa.LogServiceBLL;

namespace AlviZa.HttpClientBLL
{
    /// <summary>
    /// The handler under every client of the server: it carries the sign-in cookies and, at the
    /// detailed log level, logs each call with its secrets masked.
    /// </summary>
    public class DebugHttpClientHandler : HttpClientHandler
    {
        private static readonly object InstanceLock = new object();
        private static DebugHttpClientHandler _instance;
        private static readonly Regex SecretValues = new Regex(
            @"((?:sessionId|sess|shs|token|openToken|password)=)([^&]*)", RegexOptions.IgnoreCase);

        /// <summary>The shared handler, bound to the given cookie container.</summary>
        public static DebugHttpClientHandler Instance(CookieContainer cookieContainer)
        {
            lock (InstanceLock)
            {
                if (_instance == null || _instance.CookieContainer != cookieContainer)
                {
                    _instance = new DebugHttpClientHandler { CookieContainer = cookieContainer ?? new CookieContainer() };
                }
                return _instance;
            }
        }

        /// <summary>Masks the values of session ids, tokens and passwords in a URL.</summary>
        public static string ConcealText(string text)
        {
            return text == null ? null : SecretValues.Replace(text, m => m.Groups[1].Value + new string('*', m.Groups[2].Length));
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (Log.IsDetailed())
            {
                Log.LogInformation($"{request.Method} {ConcealText(request.RequestUri?.PathAndQuery)}: {(int)response.StatusCode}");
            }
            return response;
        }
    }
}
