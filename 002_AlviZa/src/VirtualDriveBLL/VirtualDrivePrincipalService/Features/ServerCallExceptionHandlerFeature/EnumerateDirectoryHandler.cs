/*
 * Turns a failed directory-listing server call into user-facing events. It picks the first rule
 * that matches the exception: an authentication URL, expired-session texts, server-unreachable
 * texts, an unexpected-response text, or a not-authorized text. Each rule raises the matching
 * notifications. For every case except the not-authorized one, an empty listing is returned, so
 * the drive shows an empty folder instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using AlviZa.HttpClientBLL.Exceptions;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.ServerCallExceptionHandlerFeature
{
    public class EnumerateDirectoryHandler
    {
        private readonly VirtualDriveEventDispatcher _virtualDriveEventDispatcher;
        private readonly VirtualDriveEvents _virtualDriveEvents;

        public EnumerateDirectoryHandler(VirtualDriveEventDispatcher virtualDriveEventDispatcher, VirtualDriveEvents virtualDriveEvents)
        {
            _virtualDriveEventDispatcher = virtualDriveEventDispatcher;
            _virtualDriveEvents = virtualDriveEvents;
        }


        public List<VirtualFileSystemInfo> Handle(RaltezaHttpClientException ex)
        {
            // A non-empty authentication URL takes priority over every message check, and it is
            // passed on so the provider can be re-authorized.
            if (!string.IsNullOrEmpty(ex.AuthenticationUrl))
            {
                _virtualDriveEvents.InvokeProviderIsUnauthorized(ex.AuthenticationUrl);
            }
            else if (ex.Message.Contains("Session is expired!") || ex.Message.Contains("Access token has expired"))
            {
                // The user sees the expiry notice right away, while the session-expired event is
                // raised about one second later on a thread-pool task; Handle itself returns
                // without waiting.
                _virtualDriveEventDispatcher.Invoke(this, VirtualDriveEventArgs.Create("Session is expired!", VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                Task.Run(() =>
                {
                    System.Threading.Thread.Sleep(1000);
                    _virtualDriveEvents.InvokeSessionIsExpired(null);
                });
            }
            else if (ex.Message.Contains("HTTP Error 404.") || ex.Message.Contains("An error occurred while sending the request."))
            {
                // Both a 404 and a send failure are reported as the server being offline, and the
                // availability event is raised synchronously.
                _virtualDriveEventDispatcher.Invoke(this, VirtualDriveEventArgs.Create("Server is offline", VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                _virtualDriveEvents.InvokeServerIsNotAvailable();
            }
            else if (ex.Message.Contains("No MediaTypeFormatter is available"))
            {
                _virtualDriveEventDispatcher.Invoke(this, VirtualDriveEventArgs.Create("Session Cookie is expired. Please re-authenticate", VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                Task.Run(() =>
                {
                    System.Threading.Thread.Sleep(1000);
                    _virtualDriveEvents.InvokeSessionIsExpired(null);
                });
            }
            else if (ex.Message.Contains("UserIsNotAuthorizedToPerformTheOperationException"))
            {
                var shortMessage = "User is not authorized to access this location";
                // The denied directory is taken from the request text after "&path=". For example,
                // "...&path=dav%2FDocs&depth=1" ends at the "&", is URL-decoded to "dav/Docs",
                // gets backslashes to become "dav\Docs", and has the "dav\" prefix removed, which
                // yields "User is not authorized to access this location: Docs".
                var messageStart = ex.Request?.IndexOf("&path=") ?? -1;
                if (messageStart > -1)
                {
                    messageStart += "&path=".Length;
                    var messageEnd1 = ex.Request.IndexOf(" ", messageStart);
                    var messageEnd2 = ex.Request.IndexOf("&", messageStart);
                    // With no space and no "&" after the path, the path runs to the end of the
                    // request; when both occur, the farther one ends it.
                    var messageEnd = messageEnd1 < 0 && messageEnd2 < 0 ? ex.Request.Length : Math.Max(messageEnd1, messageEnd2);
                    if (messageEnd > messageStart)
                    {
                        var directory = ex.Request.Substring(messageStart, messageEnd - messageStart);
                        directory = HttpUtility.UrlDecode(directory).Replace("/", "\\");
                        if (directory.StartsWith("dav\\"))
                        {
                            directory = directory.Substring("dav\\".Length);
                        }

                        if (directory.Length > 0)
                        {
                            shortMessage = $"{shortMessage}: {directory}";
                        }
                    }
                }

                _virtualDriveEventDispatcher.Invoke(this,
                    VirtualDriveEventArgs.Create(shortMessage, VirtualDriveEventType.Error, VirtualDriveEventMessageWindowKind.TaskBar));
                // After the notification, this case rethrows the exception to the caller instead
                // of returning a list.
                throw ex;
            }
            // Exceptions that match none of the rules reach here with no event raised at all.
            return new List<VirtualFileSystemInfo>();
        }
    }
}
