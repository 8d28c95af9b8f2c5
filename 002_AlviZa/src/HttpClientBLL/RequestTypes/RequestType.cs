/*
 * Lists the two request kinds used by the HTTP client layer.
 */
namespace AlviZa.HttpClientBLL.RequestTypes
{
    public enum RequestType
    {
        Post,
        Get
    }
}
