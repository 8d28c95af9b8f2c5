/*
 * Opens a server file in a local Office desktop application by starting that application with the
 * file's web URL. Execute first checks the extension against the server's list of types allowed
 * for this action. It then looks up an executable for the extension in a map read from the
 * registry, locks the local path and starts the process. If the process is still running, it
 * passes the path and process id to the file process service. An unsupported type shows a message
 * box before anything else runs, and exceptions from the later steps are logged and shown as
 * "Error: …".
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.OS.Registry;
using AlviZa.LogServiceBLL;
using AlviZa.VirtualDriveBLL.Services.FileLockServiceBLL;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Services.FileLockServiceBLL;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Services.FileProcessServiceBLL;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.AppMessages
{
    public class OpenFileInDesktopAppCommand : IAppMessageCommand
    {
        private readonly string _filePath;
        private readonly string _extension;
        private readonly string _webUrl;
        private readonly MwdServer _mwdServer;
        private readonly FileProcessService _fileProcessService;
        private readonly FileLockService _fileLockService;

        public OpenFileInDesktopAppCommand(MwdServer mwdServer, string webUrl, string filePath, string extension, FileProcessService fileProcessService, FileLockService fileLockService)
        {
            _mwdServer = mwdServer;
            _webUrl = webUrl;
            _filePath = filePath;
            // The extension is lower-cased once here, so the supported-type check and the
            // executable lookup both compare the lower-case form, for example ".DOCX" becomes
            // ".docx". A null extension throws at this point, during construction.
            _extension = extension.ToLowerInvariant();
            _fileProcessService = fileProcessService;
            _fileLockService = fileLockService;
        }

        public void Execute()
        {
            // This check comes before the log and the try block, so an unsupported type never
            // reaches the registry lookup, the lock or the process start.
            var supportedExtensions = _mwdServer.GetOpenInDesktopAppSupportedFileTypes();
            var isSupported = supportedExtensions.Contains(_extension);
            if (!isSupported)
            {
                ShowError(string.Format("This file type is not available to Open In Desktop App"));
                return;
            }

            if(Log.IsDetailed())
            {
                Log.LogInformation("OpenFileInDesktopAppCommand, Path: " + _filePath + ", WebUrl: " + _webUrl);
            }

            try
            {
                Dictionary<string, string> packagedAppExecutables = WinReg.GetOfficeAppExecutables();

                if (packagedAppExecutables.TryGetValue(_extension, out var officeAppExecutable))
                {
                    // The lock must succeed before any process is started. If it fails,
                    // FileIsLockedException is thrown, the catch logs it and shows "Error: " with
                    // its message, and no application opens.
                    if (!_fileLockService.LockFile(_filePath, FileShare.Write, true, true))
                    {
                        throw FileIsLockedException.Create(_filePath);
                    }
                    // The URL is wrapped in quotes so that one with spaces reaches the application
                    // as a single command-line argument.
                    var process = Process.Start(officeAppExecutable, $"\"{_webUrl}\"");
                    // Only a process that exists and has not already exited is handed to the file
                    // process service. Otherwise only a warning saying which case happened is
                    // logged.
                    if(process != null && !process.HasExited)
                    {
                        _fileProcessService.Open(_filePath, process.Id);
                        if(Log.IsDetailed())
                        {
                            Log.LogInformation($"OpenFileInDesktopAppCommand, file is now locked for co-editing, FileName: {_filePath}, Process: {process.Id}");
                        }
                    }
                    else
                    {
                        Log.LogWarning("OpenFileInDesktopAppCommand, Process: " + officeAppExecutable + " $" + (process == null ? "didn't start" : "has exited") +", FileName: " + _filePath);
                    }
                }
                else
                {
                    // A type that is supported but has no executable in the registry map gets only
                    // a log warning. The user sees no message.
                    Log.LogWarning("OpenFileInDesktopAppCommand, Office executable not found, FileName: " + _filePath);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, nameof(OpenFileInDesktopAppCommand));
                ShowError("Error: " + ex.Message);
            }
        }

        /// <summary>The message boxes are shown from here, so that Execute itself holds no window type and runs without WPF.</summary>
        private static void ShowError(string message)
        {
            System.Windows.MessageBox.Show(message, "SoldaTo", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
    }
}
