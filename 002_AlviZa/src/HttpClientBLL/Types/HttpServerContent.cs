namespace AlviZa.HttpClientBLL.Types
{
    /// <summary>The JSON error body of the server: a message, the exception's own message, and a
    /// storage provider's sign-in address when it asks for one.</summary>
    public class HttpServerContent
    {
        public string Message { get; set; }
        public string ExceptionMessage { get; set; }
        public string AuthenticationUrl { get; set; }

        public static HttpServerContent Create(string message)
        {
            return new HttpServerContent { Message = message };
        }

        public string GetUserReadableMessage()
        {
            return string.IsNullOrEmpty(ExceptionMessage) ? Message : ExceptionMessage;
        }
    }
}
