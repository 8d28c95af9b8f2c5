/*
 * Builds one combined login notice from the server configuration, the measured connection speed
 * and the local DontShowMessages setting, and shows it in a modal MessageBoxWpf. Each section is
 * added only if its conditions hold and its key is not already in DontShowMessages. When the user
 * ticks DontShowThisWindow, the keys of the sections that were shown are appended to that setting,
 * so only those sections are suppressed next time. Silent mapping skips everything.
 */
using AlviZa.Common;
using AlviZa.MwdServerBLL;
using SoldaTo.Client.Windows.Desktop.Windows;
using System;
using System.Windows;
using static SoldaTo.Client.Windows.Desktop.Windows.MessageBoxWpf;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow
{
    public class DisplayLoginMessage
    {
        private readonly bool _isSilentMapping;
        private readonly bool _isSSOLogin;
        private readonly double _maxFileSize;
        private readonly string _maxFileSizeDescription;
        private readonly MwdServerConfig2 _serverConfig;
        private double _speed;
        string _windowName = nameof(DisplayLoginMessage);

        public DisplayLoginMessage(bool isSilentMapping, bool isSSOLogin, double maxFileSize, string maxFileSizeDescription,MwdServerConfig2 serverConfig, double speed)
        {
            _isSilentMapping = isSilentMapping;
            _isSSOLogin = isSSOLogin;
            _maxFileSize = maxFileSize;
            _maxFileSizeDescription = maxFileSizeDescription;
            _serverConfig = serverConfig;
            _speed = speed;
        }

        public void Display()
        {
            // Returns before any check or dialog. With silent mapping nothing is shown and no
            // setting changes.
            if (_isSilentMapping)
            {
                return;
            }
            bool displayFileSizeInfo = false;
            bool displayBlockedFileTypesInfo = false;
            bool displayAllowedFileTypesInfo = false;
            bool displayPasswordSaveInfo = false;
            bool displaySpeedWarning = false;
            string messageToDisplay = string.Empty;
            // This starts as the info icon. The speed warning switches it, which also changes the
            // title to "Warning" further down.
            SHSTOCKICONID messageWindowIcon = SHSTOCKICONID.SIID_INFO;

            // A size of -1 skips the file size section.
            if (_maxFileSize != -1 && !SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.DontShowMessages.Contains("FileSizeInfo") && !_serverConfig.MaxFileSizeReminderDisabled && !_serverConfig.AllRemindersOnLoginDisabled)
            {
                displayFileSizeInfo = true;
                // Truncation keeps two decimals without rounding: 12.3456 becomes 1234.56, then
                // 1234, then 12.34, which G0 formats as "12.34".
                messageToDisplay += string.Format("{0} maximum file size limit set by your Administrator is {1:G0} MB", _maxFileSizeDescription, Math.Truncate(_maxFileSize * 100) / 100);
                messageToDisplay += Environment.NewLine;
            }

            // Each file-type section uses the default text with its list, or otherwise
            // FileTypesCustomMessage. When both lists are non-empty and the option is not Default,
            // the custom text is appended once per section.
            if (_serverConfig.FileTypesMessageOption != FileTypesMessageOption.None)
            {
                if (_serverConfig.blockedFileTypes != null && _serverConfig.blockedFileTypes.Length > 0 && !SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.DontShowMessages.Contains("BlockedFileTypesInfo") && !_serverConfig.AllRemindersOnLoginDisabled)
                {
                    displayBlockedFileTypesInfo = true;
                    string blockedFileTypes = string.Join(" ", _serverConfig.blockedFileTypes);
                    messageToDisplay += _serverConfig.FileTypesMessageOption == FileTypesMessageOption.Default ? "The administrator has blocked the following file types when using the mapped drive client: " + blockedFileTypes : _serverConfig.FileTypesCustomMessage;
                    messageToDisplay += Environment.NewLine + Environment.NewLine;
                }

                if (_serverConfig.allowedFileTypes != null && _serverConfig.allowedFileTypes.Length > 0 && !SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.DontShowMessages.Contains("AllowedFileTypesInfo") && !_serverConfig.AllRemindersOnLoginDisabled)
                {
                    displayAllowedFileTypesInfo = true;
                    string allowedFileTypes = string.Join(" ", _serverConfig.allowedFileTypes);
                    messageToDisplay += _serverConfig.FileTypesMessageOption == FileTypesMessageOption.Default ? "The administrator has permitted only the following file types: " + allowedFileTypes : _serverConfig.FileTypesCustomMessage;
                    messageToDisplay += Environment.NewLine + Environment.NewLine;
                }
            }

            if (!_serverConfig.AllowPasswordSaving && !_isSSOLogin && !SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.DontShowMessages.Contains("PasswordSaveInfo"))
            {
                displayPasswordSaveInfo = true;
                messageToDisplay += "The administrator has prevented password saving.";
            }

            // Only speeds strictly between 0 and 10 trigger this section. For example, 4.5
            // triggers it, while 0 and 10 do not.
            if (_speed > 0 && _speed < 10 && !SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.DontShowMessages.Contains("SpeedWarning"))
            {
                displaySpeedWarning = true;
                messageWindowIcon = SHSTOCKICONID.SIID_INTERNET;
                string newlineCharacter = "\n";
                messageToDisplay += $"<b>Slow Internet Connection Detected<b>{newlineCharacter}{newlineCharacter}Your current connection speed to SoldaTo is {_speed} Mb/s, which may cause issues when working with larger files.{newlineCharacter}To avoid potential delays, consider using the SoldaTo Web Browser Client as an alternative until your connection speed improves.";
            }


            // The dialog appears only if some section added text. It is also skipped whenever the
            // setting contains the class name.
            if (messageToDisplay.Length > 0 && !SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.DontShowMessages.Contains(_windowName))
            {
                var messageBox = new SoldaTo.Client.Windows.Desktop.Windows.MessageBoxWpf()
                {
                    Title = messageWindowIcon == SHSTOCKICONID.SIID_INFO ? "Info" : "Warning",
                    Message = messageToDisplay,
                    MessageWindowIcon = messageWindowIcon
                };
                // Runs as a modal dialog, so Display does not return until the box is closed.
                messageBox.ShowDialog();

                // Each shown key is appended with a leading ";" to the in-memory setting. This
                // method does not call Save.
                if (messageBox.DontShowThisWindow)
                {
                    if (displayFileSizeInfo) SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.DontShowMessages += ";FileSizeInfo";
                    if (displayBlockedFileTypesInfo) SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.DontShowMessages += ";BlockedFileTypesInfo";
                    if (displayAllowedFileTypesInfo) SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.DontShowMessages += ";AllowedFileTypesInfo";
                    if (displayPasswordSaveInfo) SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.DontShowMessages += ";PasswordSaveInfo";
                    if (displaySpeedWarning) SoldaTo.Client.Windows.Desktop.Properties.Settings.Default.DontShowMessages += ";SpeedWarning";
                }
            }
        }
    }
}
