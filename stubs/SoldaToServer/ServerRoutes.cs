// Stand-in for the SoldaTo file server (not the real product): api/v1|v2/server/* (version,
// configuration, file type lists, logo, one-time passwords).
using System;
using System.IO;
using System.Linq;

namespace SoldaTo.Stubs.Server
{
    public class ServerRoutes
    {
        private readonly ServerState _state;

        public ServerRoutes(ServerState state)
        {
            _state = state;
        }

        private ServerSettings Settings => _state.Settings;

        public object GetServerVersion(Call c) => Settings.ServerVersion;

        public object IsServerValid(Call c) => true;

        /// <summary>A file of `size` KB of random bytes, timed by the client.</summary>
        public object GetSpeedTestFile(Call c)
        {
            var bytes = new byte[c.Long("size", 100) * 1024];
            new Random().NextBytes(bytes);
            return bytes;
        }

        public object GenerateOneTimePassword(Call c)
        {
            c.Caller();
            string password = Guid.NewGuid().ToString("N");
            _state.OneTimePasswords[password] = c.SessionId;
            return password;
        }

        public object GetViewerSupportedFileTypes(Call c) => Settings.ViewerSupportedFileTypes;

        public object CheckIfSessionActive(Call c) => _state.Server.Sessions.ContainsKey(c.Text("sessionId"));

        public object GetFileId(Call c) => Guid.NewGuid().ToString("N");

        public object GetAllowedFileTypesList(Call c) => Settings.AllowedFileTypes;

        public object GetBlockedFileTypesList(Call c) => Settings.BlockedFileTypes;

        public object GetMinMapperClientVersionSupported(Call c) => Settings.MapperClientMinSupportedVersion;

        public object GetDriveLetters(Call c) => Settings.Shares.Select(Share).ToList();

        /// <summary>In bytes; -1 = no limit.</summary>
        public object GetMaxFileSizeLimit(Call c) => MaxFileSizeLimit;

        public object IsMapperClientEnabled(Call c) => Settings.MapperClientEnabled;

        public object RequireSSL(Call c) => Settings.RequireSSL;

        public object GetTwoFactorAuthSettings(Call c) => Settings.TwoFactorAuthSettings;

        public object GetSupportedAuths(Call c) => Settings.SupportedAuths;

        public object SupportsMultipleDriveLetters(Call c) => Settings.SupportsMultipleDriveLetters;

        public object RequiresEmailAsUsername(Call c) => Settings.RequiresEmailAsUsername;

        /// <summary>The configuration before sign-in: no session needed.</summary>
        public object GetServerConfigPre(Call c) => Config();

        public object GetServerConfig(Call c)
        {
            c.Caller();
            return Config();
        }

        /// <summary>GetServerConfig2(sessionId, throwIfError, includeOneDriveSharePointShares).</summary>
        public object GetServerConfig2(Call c) => GetServerConfig(c);

        public object GetServerLogo(Call c) => Logo();

        public object GetServerLogoV1(Call c) => Logo();

        public static byte[] Logo()
        {
            using (var stream = typeof(ServerRoutes).Assembly.GetManifestResourceStream("logo.png"))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>In MB, as the clients read it (-1: no limit).</summary>
        private double MaxFileSizeLimit => Settings.MapDriveClientFileSizeLimit < 0 ? -1 : Settings.MapDriveClientFileSizeLimit;

        private object Config()
        {
            return new
            {
                ServerVersion = Settings.ServerVersion,
                MapperClientEnabled = Settings.MapperClientEnabled,
                MapperClientMinSupportedVersion = Settings.MapperClientMinSupportedVersion,
                TwoFactorAutSettings = Settings.TwoFactorAuthSettings,
                mwdShares = Settings.Shares.Select(Share).ToArray(),
                SingleDriveLetterConfiguration = new
                {
                    Shares = Settings.SupportsMultipleDriveLetters ? new object[0] : Settings.Shares.Select(s => Stacked(s.SharePath)).ToArray()
                },
                allowedFileTypes = Settings.AllowedFileTypes,
                blockedFileTypes = Settings.BlockedFileTypes,
                MaxFileSizeLimit = MaxFileSizeLimit,
                MapDriveClientFileSizeLimit = Settings.MapDriveClientFileSizeLimit,
                ApiWriteFile5Enabled = Settings.ApiWriteFile5Enabled,
                AllowPasswordSaving = Settings.AllowPasswordSaving,
                SupportsOneDriveSharePointShares = false,
                SupportsDirectUploads = Settings.SupportsDirectUploads,
                MaxFileSizeReminderDisabled = Settings.MaxFileSizeReminderDisabled,
                AllRemindersOnLoginDisabled = Settings.AllRemindersOnLoginDisabled,
                FileTypesMessageOption = Settings.FileTypesMessageOption,
                FileTypesCustomMessage = Settings.FileTypesCustomMessage,
                WebClientEnabled = Settings.WebClientEnabled,
            };
        }

        private object Share(ShareSettings share)
        {
            return new
            {
                share.DriveLetter,
                share.SharePath,
                RootDrive = share.ProviderType + "<mwdsep>" + (share.SharePath ?? share.DriveLetter),
                share.DownloadEnabled,
                share.MapperClientEnabled,
                share.WebClientEnabled,
                share.ProviderType,
                share.IsStorageApi,
                share.AllowedPaths,
                StackedShares = share.AllowedPaths.Select(Stacked).ToArray(),
            };
        }

        private object Stacked(string name)
        {
            var share = Settings.Shares.FirstOrDefault(s => string.Equals(s.SharePath, name, StringComparison.OrdinalIgnoreCase)) ?? new ShareSettings();
            return new { ShareName = name, share.DownloadEnabled, share.MapperClientEnabled, share.ProviderType, share.IsStorageApi };
        }
    }
}
