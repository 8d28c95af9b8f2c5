/*
 * Posts byte ranges of one server file to the WriteFile3 endpoint over HTTP. The constructor
 * builds a single HttpClient that uses the shared authentication cookies, and a query template
 * that carries the session id and the URL-encoded path. WriteFile3 fills in the start index and
 * the length, posts the bytes, and waits for the response.
 */
using AlviZa.LogServiceBLL;
using SoldaTo.Client.Windows.Desktop.Views;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;

namespace SoldaTo.Client.Windows.Desktop.BLL.VirtualDrive
{
    public class UploadFileChunk
    {
        string _mwdServerName;
        string _sessionId;
        string _path;
        public UploadFileChunk(string mwdServerName, string sessionId, string path)
        {
            _mwdServerName = mwdServerName;
            _sessionId = sessionId;
            _path = HttpUtility.UrlEncode(path);
            _client = new HttpClient(new HttpClientHandler() { CookieContainer = CookieContainerSSO.AuthCookies });
            _client.BaseAddress = new System.Uri(_mwdServerName);
            _client.DefaultRequestHeaders.Accept.Clear();
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Only startIndex and totalLength change from call to call; the flags stay fixed.
            _query = "api/v1/file/WriteFile3?sessionId=" + _sessionId + "&path=" + _path + "&startIndex={0}&totalLength={1}&unlockFileAfterWrite=false&getFileInfo=false";
        }

        HttpClient _client;
        string _query;
        string _requestUri;

        /// <summary>
        /// Example: startIndex 4096 with totalLength 1024 posts to
        /// "...&amp;startIndex=4096&amp;totalLength=1024&amp;..." relative to the server base
        /// address, through _client.
        /// </summary>
        public void WriteFile3(long startIndex, long totalLength, byte[] content)
        {
            HttpClientHandler handler = new HttpClientHandler() { CookieContainer = CookieContainerSSO.AuthCookies };
            using (new HttpClient(handler))
            {
                ByteArrayContent byteContent = new ByteArrayContent(content);
                HttpResponseMessage response = null;

                try
                {
                    _requestUri = string.Format(_query, startIndex, totalLength);

                    // The call blocks on .Result; a failed status or error is logged and
                    // rethrown.
                    response = _client.PostAsync(_requestUri, byteContent).Result;
                    response.EnsureSuccessStatusCode();
                }
                catch (System.Exception ex)
                {
                    Log.LogException("ERROR: WriteFile3");
                    Log.LogException(ex, "");
                    throw;
                }
            }
        }
    }
}
