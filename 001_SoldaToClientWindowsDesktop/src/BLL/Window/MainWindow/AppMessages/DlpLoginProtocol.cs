using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.AppMessages
{
    /// <summary>
    /// The desktop side of the login that Explorer's namespace extension asks for (its
    /// DlpEventsClient and Utils): it waits for the extension's login requests on the named events
    /// "RALTEZA Client for Windows.LoginRequest" and "…LoginRequestAndOpenExplorer", keeps the
    /// session in the memory-mapped file "SoldaTo DLP" while logged in, and signals LoggedIn,
    /// LoginCancelled and LoggedOut.
    /// </summary>
    public sealed class DlpLoginProtocol
    {
        private const string EventPrefix = "RALTEZA Client for Windows.";
        public const string MemoryMappedFileName = "SoldaTo DLP";

        private readonly EventWaitHandle _loggedIn = Event("LoggedIn");
        private readonly EventWaitHandle _loginCancelled = Event("LoginCancelled");
        private readonly EventWaitHandle _loggedOut = Event("LoggedOut");
        // Held for the life of the program: the extension opens the map by name while it exists.
        private readonly MemoryMappedFile _session = MemoryMappedFile.CreateOrOpen(MemoryMappedFileName, 1024);

        /// <param name="loginRequested">Runs on a pool thread for each request; true when Explorer is to be opened after the login.</param>
        public DlpLoginProtocol(Action<bool> loginRequested)
        {
            ThreadPool.RegisterWaitForSingleObject(Event("LoginRequest"), (state, timedOut) => loginRequested(false), null, Timeout.Infinite, false);
            ThreadPool.RegisterWaitForSingleObject(Event("LoginRequestAndOpenExplorer"), (state, timedOut) => loginRequested(true), null, Timeout.Infinite, false);
        }

        /// <summary>
        /// Writes "server|sessionId|useSSL|domain|main window handle", the fields the extension
        /// reads: it passes the third and fourth to MwdServer's constructor as the Windows-login
        /// flag and the server version, and sends its window messages to the handle.
        /// </summary>
        public void LoggedIn(MwdServer server)
        {
            Write($"{server.MwdServerName}|{server.SessionId}|{server.UseMyCurrentLogin}|{server.ServerVersion}|{Settings.Default.MainWindowHandle}");
            _loginCancelled.Reset();
            _loggedIn.Set();
        }

        /// <summary>A requested login that did not happen.</summary>
        public void LoginCancelled()
        {
            _loginCancelled.Set();
            _loginCancelled.Reset();
        }

        public void LoggedOut()
        {
            Write(string.Empty);
            _loggedIn.Reset();
            _loggedOut.Set();
            _loggedOut.Reset();
        }

        private void Write(string login)
        {
            using (var stream = _session.CreateViewStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(login);
            }
        }

        private static EventWaitHandle Event(string name)
        {
            return new EventWaitHandle(false, EventResetMode.ManualReset, EventPrefix + name);
        }
    }
}
