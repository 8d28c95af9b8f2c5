/*
 * Turns an exception from a server call made while fetching file info into user messages and
 * application events, then returns the caller's fallback value. Messages are classified by
 * substring into these cases: an authentication URL, an expired session, an unreachable server, a
 * formatter failure, or any other error. Not-found and permission errors stay silent. One counter,
 * shared by the session and server branches and cleared by Reset, throttles how often those two
 * branches notify.
 */
using AlviZa.HttpClientBLL.Exceptions;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.ServerCallExceptionHandlerFeature;

public class GetFileInfoHandler
{
    /// <summary>
    /// Strips leading backslashes, so \docs\a.txt becomes docs\a.txt in the unauthorized payload.
    /// </summary>
    private static readonly char[] _backSlash = new char[] { '\\' };
    private readonly VirtualDriveEventDispatcher _virtualDriveEventDispatcher;
    private readonly VirtualDriveEvents _virtualDriveEvents;
    /// <summary>
    /// Occurrence count shared by the session-expired and server-unreachable branches, changed only
    /// through Interlocked calls.
    /// </summary>
    private int counter;

    public GetFileInfoHandler(VirtualDriveEventDispatcher virtualDriveEventDispatcher, VirtualDriveEvents virtualDriveEvents)
    {
        _virtualDriveEventDispatcher = virtualDriveEventDispatcher;
        _virtualDriveEvents = virtualDriveEvents;
    }   

    public void Reset()
    {
        Interlocked.Exchange(ref counter, 0);
    }

    public VirtualFileSystemInfo Handle(string fileName, RaltezaHttpClientException ex, Func<VirtualFileSystemInfo> returnFunc)
    {
        // An authentication URL takes precedence over every message check. The event payload is
        // the URL, a newline, then the trimmed file name.
        if (!string.IsNullOrEmpty(ex.AuthenticationUrl))
        {
            _virtualDriveEvents.InvokeProviderIsUnauthorized(ex.AuthenticationUrl + "\n" + fileName.TrimStart(_backSlash));
        }
        else if (ex.Message.Contains("Session is expired!") || ex.Message.Contains("Access token has expired"))
        {
            // Tracing from zero: the 1st occurrence notifies, the 2nd does nothing, and the 3rd
            // sets the counter back to 0. The 4th then notifies again, giving one notice per three
            // occurrences.
            var seen = Interlocked.Increment(ref counter);

            if (seen == 1)
            {
                _virtualDriveEventDispatcher.Invoke(this,
                    VirtualDriveEventArgs.Create(
                        "Session is expired!",
                        VirtualDriveEventType.Error,
                        VirtualDriveEventMessageWindowKind.TaskBar)
                );

                // The session-expired event fires about a second later on a thread-pool thread,
                // after the taskbar message has gone out. The method returns without waiting for
                // it.
                Task.Run(() =>
                {
                    Thread.Sleep(1000);
                    _virtualDriveEvents.InvokeSessionIsExpired(null);
                });
            }
            else if (Interlocked.CompareExchange(ref counter, 3, 3) == 3)
            {
                //Reset after every 3 occurrences
                Interlocked.Exchange(ref counter, 0);
            }
        }
        else if (ex.Message.Contains("HTTP Error 404.") || ex.Message.Contains("An error occurred while sending the request."))
        {
            //Remote Access is down... not available
            var seen = Interlocked.Increment(ref counter);
            //Only display message and start close application after 3 server errors.
            if (seen == 3)
            {
                _virtualDriveEventDispatcher.Invoke(this,
                    VirtualDriveEventArgs.Create(
                        "Server is offline",
                        VirtualDriveEventType.Error,
                        VirtualDriveEventMessageWindowKind.TaskBar)
                );

                // Reached only on the third counted occurrence, after which the counter returns to
                // 0, so the next notice needs three more. Session occurrences share this counter
                // and also move it toward 3.
                _virtualDriveEvents.InvokeServerIsNotAvailable();
                Interlocked.Exchange(ref counter, 0);
            }
        }
        else if (ex.Message.Contains("No MediaTypeFormatter is available"))
        {
            _virtualDriveEventDispatcher.Invoke(this,
                VirtualDriveEventArgs.Create(
                    "Session Cookie is expired. Please re-authenticate",
                    VirtualDriveEventType.Error,
                    VirtualDriveEventMessageWindowKind.TaskBar)
            );

            // Unlike the session branch, this one is not throttled: each such exception sends the
            // message and schedules the delayed event.
            Task.Run(() =>
            {
                Thread.Sleep(1000);
                _virtualDriveEvents.InvokeSessionIsExpired(null);
            });
        }
        else if (!ex.Message.Contains("Code: itemNotFound") && !ex.Message.Contains("NoPermissionsSharepoint"))
        {
            _virtualDriveEventDispatcher.Invoke(this,
                VirtualDriveEventArgs.Create(
                    ex.Message,
                    VirtualDriveEventType.Error,
                    VirtualDriveEventMessageWindowKind.TaskBar)
            );
        }

        // Every branch, silent ones included, ends here, so the caller always gets the fallback
        // result.
        return returnFunc.Invoke();
    }
}
