/*
 * Builds and sends every server API request in this layer. BaseUrl and Query shape the URL, and
 * GetAsync, PostAsync and Get all funnel into SendAsync. SendAsync sends through one shared
 * HttpClient, unpacks gzip, turns error statuses into exceptions and converts the body into the
 * requested type. The static client serves all callers and threads, sends the process's Windows
 * credentials and has no timeout of its own. Get blocks on the async path, so its failures arrive
 * wrapped.
 */
using AlviZa.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlviZa.MwdServerBLL
{
    /// <summary>
    /// One request to the server's web API: {base}/api/{version}/{controller}/{action}?{query}.
    /// Answers are JSON; a byte[] answer that is not JSON is the raw body. An error status throws
    /// an Exception whose message is the server's error text (e.g. "Session is expired!").
    /// </summary>
    public static class MwdApi
    {
        /// <summary>
        /// With an infinite client timeout, only the per-request cancellation token limits a call,
        /// so timeoutSeconds 0 can wait indefinitely. UseDefaultCredentials sends the current
        /// Windows user's credentials for integrated authentication.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseDefaultCredentials = true }) { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// Date-like JSON strings stay strings while reading; they become DateTime only where the
        /// target type asks for one.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        /// <summary>
        /// "https://host/" gives "https://host"; a bare name is taken as an https host.
        /// </summary>
        public static string BaseUrl(string server)
        {
            server = server.Trim().TrimEnd('/');
            return server.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || server.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? server : "https://" + server;
        }

        /// <summary>
        /// Name, value pairs; booleans go as True/False, times in the "o" format, null values are
        /// left out.
        /// </summary>
        public static NameValueCollection Query(params object[] namesAndValues)
        {
            var query = new NameValueCollection();
            // Arguments must come in name, value pairs of which the name is a string. An odd count
            // throws IndexOutOfRangeException. Example: Query("size", 64, "skip", null) holds only
            // size=64.
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                object value = namesAndValues[i + 1];
                if (value != null)
                {
                    // Invariant culture keeps numbers free of local separators. The "o" round-trip
                    // format keeps the DateTime's kind.
                    query.Add((string)namesAndValues[i], value is DateTime time ? time.ToString("o", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture));
                }
            }
            return query;
        }

        public static Task<T> GetAsync<T>(string server, string controller, string action, NameValueCollection query, string version = "v1", int timeoutSeconds = 0, bool acceptGzip = false)
        {
            // timeoutSeconds 0 means no limit, and the version defaults to "v1".
            return SendAsync<T>(HttpMethod.Get, server, version, controller, action, query, null, timeoutSeconds, acceptGzip);
        }

        public static Task<T> PostAsync<T>(string server, string controller, string action, NameValueCollection query, byte[] body)
        {
            // POST always goes to v1 with no timeout and no gzip request.
            return SendAsync<T>(HttpMethod.Post, server, "v1", controller, action, query, body, 0, false);
        }

        /// <summary>
        /// Blocks on the request; a failure arrives as an AggregateException with the cause inside,
        /// the form MwdServer looks into (InnerException).
        /// </summary>
        public static T Get<T>(string server, string controller, string action, NameValueCollection query, string version = "v1", int timeoutSeconds = 0)
        {
            // .Result blocks the calling thread and wraps failures in AggregateException. Every
            // await in SendAsync uses ConfigureAwait(false), so blocking from a thread with a
            // synchronization context does not deadlock on the continuations.
            return GetAsync<T>(server, controller, action, query, version, timeoutSeconds).Result;
        }

        private static async Task<T> SendAsync<T>(HttpMethod method, string server, string version, string controller, string action, NameValueCollection query, byte[] body, int timeoutSeconds, bool acceptGzip)
        {
            // The "?" is always appended, even for an empty query.
            string url = string.Format("{0}/api/{1}/{2}/{3}?{4}", BaseUrl(server), version, controller, action, query.ToUtf8String());
            using (var request = new HttpRequestMessage(method, url))
            using (var cancellation = timeoutSeconds > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)) : new CancellationTokenSource())
            {
                if (body != null)
                {
                    // ByteArrayContent sets no Content-Type header on the body.
                    request.Content = new ByteArrayContent(body);
                }
                if (acceptGzip)
                {
                    request.Headers.Add("Accept-Encoding", "gzip");
                }
                using (var response = await Client.SendAsync(request, cancellation.Token).ConfigureAwait(false))
                {
                    // The whole body is read before the status check, so the server's error text
                    // is available for the exception.
                    byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    // The handler is not set to decompress automatically, so the body arrives
                    // still compressed with the header in place and is unpacked by hand.
                    if (response.Content.Headers.ContentEncoding.Contains("gzip"))
                    {
                        using (var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
                        using (var plain = new MemoryStream())
                        {
                            gzip.CopyTo(plain);
                            bytes = plain.ToArray();
                        }
                    }
                    string text = Encoding.UTF8.GetString(bytes);
                    if (!response.IsSuccessStatusCode)
                    {
                        // An empty error body gives a generic message, e.g. "HTTP Error 404.".
                        throw new Exception(text.Length > 0 ? text : string.Format("HTTP Error {0}.", (int)response.StatusCode));
                    }
                    // MediaType excludes parameters, so "application/json; charset=utf-8" counts
                    // as JSON. A missing Content-Type counts as not JSON.
                    bool isJson = response.Content.Headers.ContentType?.MediaType == "application/json";
                    // A byte[] request answered with JSON goes on to deserialization, where
                    // Json.NET reads a base64 string into bytes.
                    if (typeof(T) == typeof(byte[]) && !isJson)
                    {
                        return (T)(object)bytes;
                    }
                    // A string answer that does not start with a quote is plain text and is
                    // returned as is. "\"abc\"" is deserialized to abc.
                    if (typeof(T) == typeof(string) && !text.StartsWith("\""))
                    {
                        return (T)(object)text;
                    }
                    // A JSON null gives default(T): null for classes, false for bool, 0 for
                    // double.
                    return JsonConvert.DeserializeObject<T>(text, JsonSettings);
                }
            }
        }
    }
}
