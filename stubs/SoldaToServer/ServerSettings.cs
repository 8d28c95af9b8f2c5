// Stand-in for the SoldaTo file server (not the real product): its users and settings, read from
// SoldaToServer.json beside the program. Tests change the object in-process before their requests.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace SoldaTo.Stubs.Server
{
    public class ServerSettings
    {
        public const string FileName = "SoldaToServer.json";

        public string ServerVersion { get; set; } = "7.1.0.10";
        public List<UserAccount> Users { get; set; } = new List<UserAccount>();
        /// <summary>The user a Windows login (no password, `currentLogin` = DOMAIN\name) maps to; empty = refused.</summary>
        public string WindowsLoginUser { get; set; } = "";
        /// <summary>Shares with drive letters; each SharePath is a sub-folder of the root folder.</summary>
        public List<ShareSettings> Shares { get; set; } = new List<ShareSettings>();
        public string[] AllowedFileTypes { get; set; } = new string[0];
        public string[] BlockedFileTypes { get; set; } = new string[0];
        /// <summary>Largest file the mapped drive may write, in MB; -1 = no limit.</summary>
        public double MapDriveClientFileSizeLimit { get; set; } = -1;
        public bool MapperClientEnabled { get; set; } = true;
        public string MapperClientMinSupportedVersion { get; set; } = "1.0.0.0";
        public bool ApiWriteFile5Enabled { get; set; } = true;
        public bool AllowPasswordSaving { get; set; } = true;
        public bool WebClientEnabled { get; set; } = true;
        public bool MaxFileSizeReminderDisabled { get; set; }
        public bool AllRemindersOnLoginDisabled { get; set; }
        public int FileTypesMessageOption { get; set; }
        public string FileTypesCustomMessage { get; set; } = "";
        public bool RequireSSL { get; set; }
        /// <summary>Files may be sent straight to an upload link (file/GetFileUploadLink, then PUT).</summary>
        public bool SupportsDirectUploads { get; set; }
        public bool SupportsMultipleDriveLetters { get; set; } = true;
        public bool RequiresEmailAsUsername { get; set; }
        public string ViewerSupportedFileTypes { get; set; } = ".pdf,.txt,.png,.jpg,.docx,.xlsx,.pptx";
        public TwoFactorSettings TwoFactorAuthSettings { get; set; } = new TwoFactorSettings();
        public AuthSettings SupportedAuths { get; set; } = new AuthSettings();

        /// <summary>Reads the settings file; a missing file gives the defaults.</summary>
        public static ServerSettings Load(string path)
        {
            if (!File.Exists(path))
            {
                return new ServerSettings();
            }
            return JsonConvert.DeserializeObject<ServerSettings>(File.ReadAllText(path),
                new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }
    }

    public class UserAccount
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>The user's principal name (user@domain), answered as FQDN.</summary>
        public string Fqdn { get; set; } = "";
    }

    public class ShareSettings
    {
        public string SharePath { get; set; }
        public string DriveLetter { get; set; } = "";
        public bool DownloadEnabled { get; set; }
        public bool MapperClientEnabled { get; set; } = true;
        public bool WebClientEnabled { get; set; } = true;
        public string ProviderType { get; set; } = "";
        public bool IsStorageApi { get; set; }
        /// <summary>A storage provider's sign-in address: when set, listings in the share are refused with it.</summary>
        public string AuthenticationUrl { get; set; } = "";
        /// <summary>Several shares stacked on one drive letter (empty = SharePath alone).</summary>
        public string[] AllowedPaths { get; set; } = new string[0];
    }

    public class TwoFactorSettings
    {
        public bool Enabled { get; set; }
        public string IKey { get; set; } = "";
        public string SKey { get; set; } = "";
        public string AKey { get; set; } = "";
        public string Host { get; set; } = "";
    }

    public class AuthSettings
    {
        public bool ADFSEnabled { get; set; }
        public bool ADFSRequired { get; set; }
        public bool SAMLEnabled { get; set; }
        public bool SAMLRequired { get; set; }
        public bool UseCustomLoginProvider { get; set; }
    }
}
