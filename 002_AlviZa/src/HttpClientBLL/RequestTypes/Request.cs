/*
 * Describes one API call and builds its relative URL. CreateRequest is the only way to make one.
 * The HTTP client reads the timeout, headers and cancellation source when it sends, and writes
 * StatusCode back.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace AlviZa.HttpClientBLL.RequestTypes
{
    /// <summary>
    /// One server call: api/{version}/{controller}/{action}?{query}, with its own timeout, headers
    /// and cancellation. StatusCode holds the HTTP status of the answer once it came.
    /// </summary>
    public class Request
    {
        public string Version { get; }
        public string Controller { get; }
        public string Action { get; }
        public string Query { get; }
        public TimeSpan? Timeout { get; }
        public Dictionary<string, string> Headers { get; }
        public CancellationTokenSource CancellationTokenSource { get; internal set; }
        public int StatusCode { get; set; }

        private Request(string version, string controller, string action, string query, TimeSpan? timeout,
            Dictionary<string, string> headers, CancellationTokenSource cancellationTokenSource)
        {
            Version = version;
            Controller = controller;
            Action = action;
            Query = query;
            Timeout = timeout;
            // Headers is never null, so senders can enumerate it without a check.
            Headers = headers ?? new Dictionary<string, string>();
            CancellationTokenSource = cancellationTokenSource;
        }

        public static Request CreateRequest(string version, string controller, string action, string query = null,
            TimeSpan? timeout = null, Dictionary<string, string> headers = null, CancellationTokenSource cancellationTokenSource = null)
        {
            return new Request(version, controller, action, query, timeout, headers, cancellationTokenSource);
        }

        /// <summary>The URL relative to the server's address.</summary>
        public override string ToString()
        {
            // Example: version v1, controller file, action ReadFile and query a=1 give
            // api/v1/file/ReadFile?a=1; the parts are joined as given, without escaping.
            string path = "api/" + Version + "/" + Controller + "/" + Action;
            // An empty or null query adds no question mark.
            return string.IsNullOrEmpty(Query) ? path : path + "?" + Query;
        }
    }
}
