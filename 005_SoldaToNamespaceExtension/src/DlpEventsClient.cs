/*
 * Coordinates login and logout with another process through five named, machine-wide manual-reset
 * wait handles. The single shared Instance opens or creates them when the type is first used.
 * LoginRequest and LoginRequestAndOpenExplorer pulse a handle to ask for a login. A thread-pool
 * wait on the logged-out handle invokes the LoggedOut callback.
 */
using System;
using System.Threading;

namespace SoldaTo.NamespaceExtension
{
    public class DlpEventsClient
    {
        public static readonly DlpEventsClient Instance = new DlpEventsClient();

        private readonly EventWaitHandle _loginRequestEvent;
        private readonly EventWaitHandle _loginRequestAndOpenExplorerEvent;
        private readonly EventWaitHandle _loggedInEvent;
        private readonly EventWaitHandle _loginCancelledEvent;
        private readonly EventWaitHandle _loggedOutEvent;

        /// <summary>
        /// Called on a thread-pool thread, not the UI thread.
        /// </summary>
        public System.Action LoggedOut;

        public EventWaitHandle LoggedInEvent
        {
            get { return _loggedInEvent; }
        }

        public EventWaitHandle LoginCancelledEvent
        {
            get { return _loginCancelledEvent; }
        }

        public DlpEventsClient()
        {
            _loginRequestEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "RALTEZA Client for Windows.LoginRequest");
            _loginRequestAndOpenExplorerEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "RALTEZA Client for Windows.LoginRequestAndOpenExplorer");
            _loggedInEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "RALTEZA Client for Windows.LoggedIn");
            _loginCancelledEvent = new EventWaitHandle(false, EventResetMode.ManualReset,
                "RALTEZA Client for Windows.LoginCancelled");
            _loggedOutEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "RALTEZA Client for Windows.LoggedOut");
            // The wait is not one-shot, so OnLoggedOut runs each time the handle is seen
            // signalled.
            ThreadPool.RegisterWaitForSingleObject(_loggedOutEvent, OnLoggedOut, null, Timeout.Infinite, false);
        }

        public void LoginRequest()
        {
            _loginRequestEvent.Set();
            // The immediate Reset pulses the handle, leaving it unsignalled so a process that
            // starts waiting later does not see an old request.
            _loginRequestEvent.Reset();
        }

        public void LoginRequestAndOpenExplorer()
        {
            _loginRequestAndOpenExplorerEvent.Set();
            _loginRequestAndOpenExplorerEvent.Reset();
        }

        private void OnLoggedOut(object state, bool timedOut)
        {
            // Checked for null because no callback may be attached yet.
            if (LoggedOut != null) LoggedOut();
        }
    }
}
