using System;

namespace AlviZa.HttpClientBLL.Exceptions
{
    /// <summary>
    /// A call the server answered with an error. Message is the server's text (plain, or an
    /// HttpServerContent JSON); AuthenticationUrl is set when a storage provider asks the user to
    /// sign in again.
    /// </summary>
    public class RaltezaHttpClientException : Exception
    {
        public string AuthenticationUrl { get; set; }

        /// <summary>The request's URL, relative to the server.</summary>
        public string Request { get; }

        public int StatusCode { get; }

        public RaltezaHttpClientException(string message, string request, int statusCode, Exception innerException = null)
            : base(message, innerException)
        {
            Request = request;
            StatusCode = statusCode;
        }

        public override string ToString()
        {
            return $"{GetType().Name}: {Message} ({StatusCode}, {LogServiceBLL.Log.ConcealSession(Request ?? "")})";
        }
    }
}
