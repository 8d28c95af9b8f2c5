/*
 * Sends requests built from Request to one server over a shared HttpClient and turns the answers
 * into typed results. The synchronous Get and Post block on the same SendAsync that the async
 * methods use. SendAsync applies the request's timeout and headers and records the status code on
 * the request. A failed send or an error status becomes a RaltezaHttpClientException; otherwise it
 * picks raw bytes, bare text or JSON by the asked type and the answer's content type. A
 * session-expired answer also sets IsSessionExpired for later callers.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using AlviZa.HttpClientBLL.Exceptions;
using AlviZa.HttpClientBLL.RequestTypes;
using AlviZa.HttpClientBLL.Types;
using AlviZa.UtilityServiceBLL;
using Newtonsoft.Json;

namespace AlviZa.HttpClientBLL
{
    /// <summary>
    /// Sends the API's requests to one server and turns the answers into objects: JSON bodies are
    /// deserialized, byte[] answers are taken raw, a string answer is taken bare or as a JSON
    /// string. An error answer throws RaltezaHttpClientException with the server's text.
    /// </summary>
    public class RaltezaHttpClient
    {
        private const string SessionExpiredMessage = "Session is expired!";
        private const string SendErrorMessage = "An error occurred while sending the request.";

        /// <summary>The inner client; its BaseAddress is the server's address.</summary>
        public HttpClient HttpClient { get; }

        /// <summary>Set once the server answered that the session is expired.</summary>
        public bool IsSessionExpired { get; private set; }

        public RaltezaHttpClient(HttpClient httpClient, string serverUrl)
        {
            HttpClient = httpClient;
            if (HttpClient.BaseAddress == null)
            {
                HttpClient.BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/");
            }
        }

        public T Get<T>(Request request)
        {
            // Blocks the calling thread until the answer is in; GetResult rethrows the original
            // exception, not an AggregateException.
            return GetAsync<T>(request).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public Task<T> GetAsync<T>(Request request)
        {
            // Without a cancellation source on the request, only the answer, an error or the
            // request's timeout ends the call.
            return SendAsync<T>(HttpMethod.Get, request, null, request.CancellationTokenSource?.Token ?? CancellationToken.None);
        }

        public T Post<T>(Request request, byte[] body)
        {
            // A null body is sent as empty content.
            return SendAsync<T>(HttpMethod.Post, request, new ByteArrayContent(body ?? new byte[0]),
                request.CancellationTokenSource?.Token ?? CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public Task<TR> PostAsync<TR, TB>(Request request, TB body, CancellationToken cancellationToken)
        {
            HttpContent content;
            // A segment sends only its Count bytes starting at Offset, not the whole array.
            if (body is ArraySegment<byte> segment)
            {
                content = new ByteArrayContent(segment.Array, segment.Offset, segment.Count);
            }
            else if (body is byte[] bytes)
            {
                content = new ByteArrayContent(bytes);
            }
            else
            {
                // Any other body goes as UTF-8 JSON: an object with Name a is sent as
                // {"Name":"a"}.
                content = new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
            }
            return SendAsync<TR>(HttpMethod.Post, request, content, cancellationToken);
        }

        private async Task<T> SendAsync<T>(HttpMethod method, Request request, HttpContent content, CancellationToken cancellationToken)
        {
            // The linked source cancels when the caller's token does or when the request's timeout
            // runs out, whichever comes first; it and the message are disposed when the call ends.
            using (var message = new HttpRequestMessage(method, request.ToString()))
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                if (request.Timeout.HasValue)
                {
                    timeout.CancelAfter(request.Timeout.Value);
                }

                message.Content = content;
                foreach (var header in request.Headers)
                {
                    // Content-Type belongs to the content's headers, not the request's; without
                    // content it is dropped.
                    if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        if (content != null) content.Headers.ContentType = MediaTypeHeaderValue.Parse(header.Value);
                    }
                    else
                    {
                        // Other headers are added without format checks, so values the header
                        // parser would refuse still go out.
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }

                HttpResponseMessage sent;
                try
                {
                    sent = await HttpClient.SendAsync(message, timeout.Token).ConfigureAwait(false);
                }
                catch (HttpRequestException e)
                {
                    // The server could not be reached. The callers read the framework's text for
                    // this as "server not available"; other runtimes word it otherwise.
                    string text = e.Message.Contains(SendErrorMessage) ? e.Message : SendErrorMessage + " " + e.Message;
                    // Status 0 marks a request that got no answer at all.
                    throw new RaltezaHttpClientException(text, request.ToString(), 0, e);
                }

                using (HttpResponseMessage response = sent)
                {
                    // Set before the error check, so the caller can read the status from the
                    // request even after an exception.
                    request.StatusCode = (int)response.StatusCode;
                    if (!response.IsSuccessStatusCode)
                    {
                        string error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // An empty error body falls back to the reason phrase, such as Not Found.
                        if (string.IsNullOrEmpty(error)) error = response.ReasonPhrase;
                        // Once set, IsSessionExpired is never cleared in this class.
                        if (error.Contains(SessionExpiredMessage)) IsSessionExpired = true;
                        throw new RaltezaHttpClientException(error, request.ToString(), request.StatusCode)
                        {
                            AuthenticationUrl = AuthenticationUrlOf(error)
                        };
                    }

                    // Raw bytes are taken unless the server labels the answer as JSON; a JSON
                    // answer is deserialized into byte[] like any other type.
                    if (typeof(T) == typeof(byte[]) && response.Content.Headers.ContentType?.MediaType != "application/json")
                    {
                        return (T)(object)await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    }

                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Text that does not start with a quote is returned as is; a quoted answer
                    // such as "abc" is JSON-decoded to abc.
                    if (typeof(T) == typeof(string) && !text.StartsWith("\""))
                    {
                        return (T)(object)text;
                    }
                    return JsonConvert.DeserializeObject<T>(text);
                }
            }
        }

        private static string AuthenticationUrlOf(string error)
        {
            // Only a body that looks like a JSON object is parsed; plain-text errors give no URL,
            // and a body that does not parse gives the null default.
            if (!error.TrimStart().StartsWith("{")) return null;
            return new UtilityService().TryDeserializeObjectOrAssignDefault<HttpServerContent>(error, null)?.AuthenticationUrl;
        }
    }
}
