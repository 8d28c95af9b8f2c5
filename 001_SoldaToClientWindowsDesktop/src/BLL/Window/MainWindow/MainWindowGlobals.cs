/*
 * Holds the minimum server version as a constant and the client version string. The static
 * constructor reads the client version once from the assembly that contains App.
 */
using AlviZa.Common;
using System;
using System.Reflection;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow
{
    public static class MainWindowGlobals
    {
        public const string RequiredMWDServerVersion = "5.4.1.3";

        public static string MwdClientVersion;

        static MainWindowGlobals()
        {
            MwdClientVersion = string.Format($"{typeof(App).Assembly.GetName().Version}");
        }
    }
}
