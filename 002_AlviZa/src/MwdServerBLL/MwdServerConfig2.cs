using AlviZa.Common;
using AlviZa.SoldaToServerBLL.DTO;

namespace AlviZa.MwdServerBLL
{
    /// <summary>
    /// The server's configuration for the mapped drive client. Size limits are in MB, -1 means no
    /// limit. IsSuccess is set by the client, false when the configuration could not be fetched.
    /// </summary>
    public class MwdServerConfig2
    {
        public bool IsSuccess { get; set; }
        public string ServerVersion { get; set; }
        public bool MapperClientEnabled { get; set; }
        public string MapperClientMinSupportedVersion { get; set; }
        public TwoFactorAuthSettings TwoFactorAutSettings { get; set; }
        public MwdShare[] mwdShares { get; set; }
        public SingleDriveLetterConfiguration SingleDriveLetterConfiguration { get; set; }
        public string[] allowedFileTypes { get; set; }
        public string[] blockedFileTypes { get; set; }
        public double MaxFileSizeLimit { get; set; }
        public double MapDriveClientFileSizeLimit { get; set; }
        public bool ApiWriteFile5Enabled { get; set; }
        public bool AllowPasswordSaving { get; set; }
        public bool SupportsOneDriveSharePointShares { get; set; }
        public bool SupportsDirectUploads { get; set; }
        public bool MaxFileSizeReminderDisabled { get; set; }
        public bool AllRemindersOnLoginDisabled { get; set; }
        public FileTypesMessageOption FileTypesMessageOption { get; set; }
        public string FileTypesCustomMessage { get; set; }
        public bool WebClientEnabled { get; set; }
    }

    /// <summary>
    /// Shares mapped together under one drive letter.
    /// </summary>
    public class SingleDriveLetterConfiguration
    {
        public StackedShare[] Shares { get; set; }
    }
}
