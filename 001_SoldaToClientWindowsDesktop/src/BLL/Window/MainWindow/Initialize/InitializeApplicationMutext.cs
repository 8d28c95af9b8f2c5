/*
 * Keeps one running copy per session. The constructor tries to take a named local mutex and
 * registers two window messages derived from the same name. Run then decides whether this process
 * shuts down, forwarding its arguments or broadcasting messages to the copy already running.
 * Release gives the mutex back. The mutex sits in a static field shared by all instances, and Run
 * nulls it when closing, so a later Release does nothing.
 */
using SoldaTo.Client.Windows.Desktop.Properties;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.Initialize
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows;

    public class InitializeApplicationMutext
    {
        private static Mutex m_Mutex;

        public int Message { get { return m_Message; } }
        private int m_Message;

        public int ShutDownMessage { get { return m_ShutDownMessage; } }
        private int m_ShutDownMessage;

        /// <summary>
        /// True only when this constructor created the mutex; because initial ownership is
        /// requested, this thread then owns it.
        /// </summary>
        private bool mutexCreated;
        private List<string> _commandLineArgumentsList;
        private bool _launchedViaCommandLine;
        private bool _argSilentMount;


        public InitializeApplicationMutext(List<string> commandLineArgumentsList, bool launchedViaCommandLine, bool argSilentMount)
        {
            _commandLineArgumentsList = commandLineArgumentsList;
            _launchedViaCommandLine = launchedViaCommandLine;
            _argSilentMount = argSilentMount;

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();

            // Local\ scopes the name to the current session, and the doubled braces emit literal
            // braces around the GUID and the assembly's simple name; the shutdown name appends
            // \ShutDown, giving a second, distinct message.
            string mutexName = string.Format(
                CultureInfo.InvariantCulture,
                @"Local\{{{0}}}{{{1}}}",
                assembly.GetType().GUID,
                assembly.GetName().Name);

            string shutDownName = string.Format(
                CultureInfo.InvariantCulture,
                @"Local\{{{0}}}{{{1}}}\ShutDown",
                assembly.GetType().GUID,
                assembly.GetName().Name);

            m_Mutex = new Mutex(true, mutexName, out mutexCreated);
            m_ShutDownMessage = WinApi.RegisterWindowMessage(shutDownName);
            m_Message = WinApi.RegisterWindowMessage(mutexName);
        }

        public bool Run()
        {
            // Another copy already holding the mutex means this one closes, unless a branch below
            // overrides it.
            bool closeApplication = !mutexCreated;

            if (_commandLineArgumentsList.Count > 1 
                && !_launchedViaCommandLine)
            {
                var cl = _commandLineArgumentsList.ToList();
                if (cl.Count > 0)
                {
                    cl.RemoveAt(0);
                    // After dropping the first element, "-x" asks a running copy to shut down and
                    // always closes this process, even when it is the only copy.
                    if (cl[0] == "-x")
                    {
                        if (!mutexCreated)
                        {
                            WinApi.PostMessage((IntPtr)WinApi.HWND_BROADCAST, m_ShutDownMessage, IntPtr.Zero, IntPtr.Zero);
                        }
                        closeApplication = true;
                    }
                    else
                    {
                        // Other arguments go to the window handle stored in settings as one
                        // string: [p, a, b] becomes "a|b"; closing still follows the mutex result.
                        var args = string.Join("|", cl);
                        if (AlviZa.LogServiceBLL.Log.IsDetailed())
                        {
                            System.Diagnostics.Trace.TraceInformation("Initialize, args: " + args);
                        }

                        WinApi.SendWindowsStringMessage(Settings.Default.MainWindowHandle, 0, args);
                    }
                }
            }
            else
            {
                // A silent mount takes over: it asks an existing copy to shut down, waits two
                // seconds, and keeps this process open either way.
                if (_argSilentMount)
                {
                    if (!mutexCreated)
                    {
                        WinApi.PostMessage((IntPtr)WinApi.HWND_BROADCAST, m_ShutDownMessage, IntPtr.Zero, IntPtr.Zero);
                        Thread.Sleep(2000);
                    }
                    closeApplication = false;
                }

                // An existing copy also gets the plain message, right after the shutdown message
                // in the silent-mount case.
                if (!mutexCreated)
                {
                    WinApi.PostMessage((IntPtr)WinApi.HWND_BROADCAST, m_Message, IntPtr.Zero, IntPtr.Zero);
                }
            }

            if (closeApplication)
            {
                // ReleaseMutex is valid only on the owning thread, so it runs only when this
                // process created the mutex.
                if (mutexCreated)
                {
                    m_Mutex.ReleaseMutex();
                }

                m_Mutex = null;
                Application.Current.Shutdown();
                return true; //CLOSING
            }

            return false;
        }

        public void Release()
        {
            if (m_Mutex != null)
            {
                if (mutexCreated)
                {
                    m_Mutex.ReleaseMutex();
                }

                m_Mutex.Close();
                m_Mutex = null;
            }
        }
    }
}
