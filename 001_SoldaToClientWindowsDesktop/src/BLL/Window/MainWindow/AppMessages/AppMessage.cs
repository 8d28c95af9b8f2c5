using System;
using System.Collections.Generic;
using System.Linq;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS.Registry;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.AppMessages
{
    public enum AppMessageKind
    {
        None,
        OpenInViewer,
        OpenInDesktopApp,
        ShareLink,
        SessionIsExpired,
        ProviderIsUnauthorized,
        BulkUpload
    }

    /// <summary>
    /// A text sent to the main window by WM_COPYDATA. A second instance sends its arguments joined
    /// by "|": an Explorer command's are its parameter and the clicked item between carets
    /// ("coedit|^X:\dir\a.docx^"), a file association's are the file's path. Explorer's extension
    /// sends "SessionIsExpired" or "IOProviderUnathorized…[\n&lt;drive&gt;]".
    /// </summary>
    public class AppMessage
    {
        public const string CoEditParameter = "coedit";
        public const string ShareLinkParameter = "share";
        public const string BulkUploadParameter = "upload";
        private const string ProviderUnauthorizedPrefix = "IOProviderUnathorized";

        public AppMessageKind Kind { get; }

        /// <summary>The local path of the item; for ProviderIsUnauthorized the rest of the text (the sign-in address and the drive).</summary>
        public string Path { get; }

        private AppMessage(AppMessageKind kind, string path)
        {
            Kind = kind;
            Path = path;
        }

        public static AppMessage Parse(string text)
        {
            if (text == "SessionIsExpired")
            {
                return new AppMessage(AppMessageKind.SessionIsExpired, null);
            }
            if (text.StartsWith(ProviderUnauthorizedPrefix))
            {
                return new AppMessage(AppMessageKind.ProviderIsUnauthorized, text.Substring(ProviderUnauthorizedPrefix.Length).TrimStart(':', ' '));
            }
            var arguments = text.Split('|');
            string item = arguments.FirstOrDefault(a => a.Length > 1 && a.StartsWith("^") && a.EndsWith("^"));
            if (item == null)
            {
                // The association's command line leaves %1 unquoted, so a path with spaces comes
                // as several arguments.
                return new AppMessage(AppMessageKind.OpenInViewer, string.Join(" ", arguments));
            }
            var kind = arguments.Contains(CoEditParameter, StringComparer.OrdinalIgnoreCase) ? AppMessageKind.OpenInDesktopApp
                : arguments.Contains(ShareLinkParameter, StringComparer.OrdinalIgnoreCase) ? AppMessageKind.ShareLink
                : arguments.Contains(BulkUploadParameter, StringComparer.OrdinalIgnoreCase) ? AppMessageKind.BulkUpload
                : AppMessageKind.None;
            return new AppMessage(kind, item.Trim('^'));
        }

        /// <summary>
        /// The client's commands in Explorer's context menu on the mounted drives, when the
        /// settings ask for them. Each starts the client with its parameter and the clicked item;
        /// the log off removes them (WinReg.RemoveCommandsFromRightClick).
        /// </summary>
        public static void AddExplorerMenu(IEnumerable<string> driveLetters)
        {
            if (!Settings.Default.AddExplorerMenu)
            {
                return;
            }
            var drives = driveLetters.Select(d => char.ToUpperInvariant(d[0]) + ":").ToList();
            WinReg.AddCommandToRightClick(drives, "Open in Co-Edit Mode", AppGlobals.ApplicationExePath, CoEditParameter, AppGlobals.ApplicationExePath);
            WinReg.AddCommandToRightClick(drives, "Share Link", AppGlobals.ApplicationExePath, ShareLinkParameter, AppGlobals.ApplicationExePath);
            WinReg.AddCommandToRightClick(drives, "Bulk Upload", AppGlobals.ApplicationExePath, BulkUploadParameter, AppGlobals.ApplicationExePath);
        }
    }
}
