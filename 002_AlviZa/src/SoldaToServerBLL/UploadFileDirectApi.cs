/*
 * GetFileUploadLinkAsync asks the server for an upload session and caches it under the model's
 * ServerFilePath. UploadFileAsync takes a cached session that has not expired, or fetches a new
 * one. It removes the session from the cache and then PUTs the local file in buffer-sized pieces
 * with Content-Range headers. Progress goes into model.BytesWritten. Any failure is counted in
 * model.FailureCount, logged and shown to the user as an error event instead of being thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using AlviZa.Common;
using AlviZa.FileTransferBLL.UploadBLL;
using AlviZa.HttpClientBLL.RequestTypes;
using AlviZa.LogServiceBLL;
using AlviZa.UtilityServiceBLL;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;

namespace AlviZa.SoldaToServerBLL
{
    /// <summary>
    /// Uploads a file straight to its storage provider: the server hands out an upload session
    /// (a link and its expiry), and the local file is sent to that link in byte ranges.
    /// </summary>
    public class UploadFileDirectApi
    {
        private readonly SoldaToServer _raltezaServer;
        private readonly VirtualDriveEventDispatcher _virtualDriveEventDispatcher;
        /// <summary>
        /// The key is the server path compared ignoring case, so "A.docx" and "a.docx" share one
        /// session.
        /// </summary>
        private readonly ConcurrentDictionary<string, UploadSession> _uploadSessions = new ConcurrentDictionary<string, UploadSession>(StringComparer.OrdinalIgnoreCase);

        private UploadFileDirectApi(SoldaToServer raltezaServer, VirtualDriveEventDispatcher virtualDriveEventDispatcher)
        {
            _raltezaServer = raltezaServer;
            _virtualDriveEventDispatcher = virtualDriveEventDispatcher;
        }

        /// <summary>Asks the server for an upload session for the model's file; true when one was given.</summary>
        public async Task<bool> GetFileUploadLinkAsync(FileUploadModel model)
        {
            NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
            nvc["sessionId"] = _raltezaServer.SessionId;
            nvc["path"] = model.ServerFilePath;
            var headers = new System.Collections.Generic.Dictionary<string, string> { { "Accept", "application/json" } };
            UploadSession session = await _raltezaServer.Client.GetAsync<UploadSession>(
                Request.CreateRequest("v1", "file", "GetFileUploadLink", nvc.ToUtf8String(), headers: headers)).ConfigureAwait(false);
            // A null answer and an answer with no link both count as no session, and nothing is
            // cached for them.
            if (string.IsNullOrEmpty(session?.Link))
            {
                return false;
            }
            _uploadSessions[model.ServerFilePath] = session;
            return true;
        }

        /// <summary>
        /// Sends the local file; gives the file's new write time on the server, or default when
        /// the upload failed, was cancelled or the answer carries no time.
        /// </summary>
        public async Task<DateTime> UploadFileAsync(FileUploadModel model)
        {
            try
            {
                // A new link is fetched when none is cached or the cached one has expired. If that
                // fetch fails too, the upload stops here and goes to the catch.
                if ((!_uploadSessions.TryGetValue(model.ServerFilePath, out UploadSession session) || session.ExpiresOnUtc <= DateTime.UtcNow)
                    && !await GetFileUploadLinkAsync(model).ConfigureAwait(false))
                {
                    throw new InvalidOperationException("No upload link for " + model.ServerFilePath);
                }
                // Removing also reads the session back out. After a fresh fetch, the local
                // variable still holds the expired or missing one, and TryRemove replaces it with
                // the new one. It also means a later upload of the same path asks for a new link.
                _uploadSessions.TryRemove(model.ServerFilePath, out session);

                using (var file = new FileStream(model.LocalFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long length = file.Length;
                    model.FileLen = length;
                    // The buffer has at least one byte. A zero or negative configured size would
                    // otherwise read zero bytes forever for a non-empty file.
                    var buffer = new byte[Math.Max(_raltezaServer.ServerConfig.UploadBufferSize, 1)];
                    long position = 0;
                    string answer = null;
                    // This is a do-while, so an empty file still sends one PUT of zero bytes and
                    // gets an answer to parse.
                    do
                    {
                        // Cancelling between pieces leaves pieces already sent in place. It also
                        // leaves FailureCount and the error event untouched.
                        if (model.Cancelled) return default;
                        int count = await file.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, length - position)).ConfigureAwait(false);
                        var content = new ByteArrayContent(buffer, 0, count);
                        // An empty file gets no Content-Range, because position + count - 1 would
                        // be -1. For a 10-byte file with a 4-byte buffer, the ranges are 0-3/10,
                        // 4-7/10 and 8-9/10.
                        if (length > 0)
                        {
                            content.Headers.ContentRange = new System.Net.Http.Headers.ContentRangeHeaderValue(position, position + count - 1, length);
                        }
                        using (var response = await _raltezaServer.Client.HttpClient.PutAsync(session.Link, content).ConfigureAwait(false))
                        {
                            answer = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (!response.IsSuccessStatusCode) throw new HttpRequestException(answer);
                        }
                        position += count;
                        Interlocked.Add(ref model.BytesWritten, count);
                    } while (position < length);

                    // Only the last piece's answer is parsed. An answer that is not a file entry
                    // gives null, and so the method returns default.
                    var info = new UtilityService().TryDeserializeObjectOrAssignDefault<VirtualFileSystemInfo>(answer, null);
                    return info?.LastWriteTimeUtc ?? default;
                }
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref model.FailureCount);
                Log.LogException(ex, "UploadFileDirectAsync, " + model.SimplifiedLocalFilePath);
                _virtualDriveEventDispatcher.Invoke(this, VirtualDriveEventArgs.Create(
                    $"{model.SimplifiedLocalFilePath}\n\nYour file was not successfully saved to the server.\n\n{ex.Message}",
                    VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.WPFWindow));
                return default;
            }
        }

        public static UploadFileDirectApi Create(SoldaToServer raltezaServer, VirtualDriveEventDispatcher virtualDriveEventDispatcher)
        {
            return new UploadFileDirectApi(raltezaServer, virtualDriveEventDispatcher);
        }
    }
}
