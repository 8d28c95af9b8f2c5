/*
 * Carries the outcome of LogInTask back to the caller; after a failure only IsSuccessful and
 * ErrorMessage are filled, the rest is set on success.
 */
using AlviZa.MwdServerBLL;
using SoldaTo.Client.Windows.Desktop.Models;
using System;
using System.Collections.Generic;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn
{
    public class LogInTaskResult
    {
        public bool IsSuccessful { get; set; }
        public bool UseSMB { get; set; }
        public Version ServerVersion { get; set; }
        public string[] BlockedFileTypesList { get; set; }
        public string[] AllowedFileTypesList { get; set; }
        /// <summary>
        /// -1 marks a limit that was not set; LogInTask leaves MaxFileSizeGlobal at -1 for servers
        /// older than 5.3.3.0.
        /// </summary>
        public double MaxFileSizeClient { get; set; } = -1;
        public double MaxFileSizeGlobal { get; set; } = -1;
        public string PathPrefix { get; set; }
        public List<FileSystemInfoEx> RootFolderContent { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public MwdServerConfig2 ServerConfig { get; set; }
        public string SessionID { get; set; } = string.Empty;

    }
}
