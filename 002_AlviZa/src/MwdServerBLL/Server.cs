/*
 * Reads server-level information and configuration, each with one GET to the server controller
 * through MwdApi. Most methods block through MwdApi.Get, so uncaught failures surface as
 * AggregateException with the cause inside; a few return tasks instead. Some catch errors and turn
 * them into OperationResult values, flags or null, while others let them propagate. Two actions
 * use the v2 API, and GetExternalIp asks only local DNS, not the server.
 */
using SoldaTo.Client.Windows.Desktop.BLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace AlviZa.MwdServerBLL
{
    /// <summary>
    /// Server checks and configuration (api/v1/server/...), one request each.
    /// </summary>
    public static class Server
    {
        /// <summary>
        /// This computer's own network address (first IPv4 address that is not loopback), "" when
        /// it has none.
        /// </summary>
        public static string GetExternalIp()
        {
            // Addresses are taken in the order DNS returns them. A host with only IPv6 or loopback
            // addresses gives "". A DNS failure throws and is not caught.
            var address = Dns.GetHostAddresses(Dns.GetHostName())
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
            return address?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Result = the server's version; a server that does not answer gives Success false with
        /// "Server can not be reached".
        /// </summary>
        public static OperationResult<string> GetServerVersion(string server)
        {
            try
            {
                // MwdApi's plain-text handling returns an unquoted version string as is.
                return new OperationResult<string>(MwdApi.Get<string>(server, "server", "GetServerVersion", MwdApi.Query()), string.Empty, true);
            }
            catch (Exception)
            {
                // Every failure gives this same fixed message, including an error status with the
                // server's own text; the cause is dropped.
                return new OperationResult<string>(string.Empty, "Server can not be reached", false);
            }
        }

        /// <summary>
        /// Downloads a test file of the given size in KB and answers the speed in Mbit/s.
        /// </summary>
        public static double GetSpeedTestFile(string server, int size)
        {
            // The timer spans the whole request, including connection and server time, not only
            // the transfer.
            var watch = Stopwatch.StartNew();
            byte[] data = MwdApi.Get<byte[]>(server, "server", "GetSpeedTestFile", MwdApi.Query("size", size));
            // The 1 ms floor keeps the division below from dividing by zero.
            double seconds = Math.Max(watch.Elapsed.TotalSeconds, 0.001);
            // Example: 1,000,000 bytes in 2 s give 8,000,000 bits, i.e. 8 Mbit, divided by 2, i.e.
            // 4 Mbit/s.
            return data.Length * 8 / 1000000.0 / seconds;
        }

        public static string GenerateOneTimePassword(string server, string sessionId)
        {
            return MwdApi.Get<string>(server, "server", "GenerateOneTimePassword", MwdApi.Query("sessionId", sessionId));
        }

        /// <summary>
        /// The extensions the online viewer opens, in one string.
        /// </summary>
        public static string GetViewerSupportedFileTypes(string server)
        {
            return MwdApi.Get<string>(server, "server", "GetViewerSupportedFileTypes", MwdApi.Query());
        }

        public static bool CheckIfSessionActive(string server, string sessionId)
        {
            return MwdApi.Get<bool>(server, "server", "CheckIfSessionActive", MwdApi.Query("sessionId", sessionId));
        }

        public static string GetFileId(string server)
        {
            return MwdApi.Get<string>(server, "server", "GetFileId", MwdApi.Query());
        }

        /// <summary>
        /// Timeout in seconds, 0 = none. A failure throws, wrapped (AggregateException) with the
        /// network error inside.
        /// </summary>
        public static bool IsServerValid(string server, int timeout)
        {
            // When the timeout expires, the cancellation surfaces wrapped in the
            // AggregateException from Get.
            return MwdApi.Get<bool>(server, "server", "IsServerValid", MwdApi.Query(), timeoutSeconds: timeout);
        }

        public static Task<string[]> GetAllowedFileTypesList(string server)
        {
            return MwdApi.GetAsync<string[]>(server, "server", "GetAllowedFileTypesList", MwdApi.Query());
        }

        public static Task<string[]> GetBlockedFileTypesList(string server)
        {
            return MwdApi.GetAsync<string[]>(server, "server", "GetBlockedFileTypesList", MwdApi.Query());
        }

        public static string GetMinMapperClientVersionSupported(string server)
        {
            return MwdApi.Get<string>(server, "server", "GetMinMapperClientVersionSupported", MwdApi.Query());
        }

        public static OperationResult<List<MwdShare>> GetDriveLetters(string server)
        {
            try
            {
                return new OperationResult<List<MwdShare>>(MwdApi.Get<List<MwdShare>>(server, "server", "GetDriveLetters", MwdApi.Query()), string.Empty, true);
            }
            catch (Exception ex)
            {
                // InnerException unwraps the AggregateException from Get, so the message is the
                // server's or network error text. It falls back to ex when nothing is wrapped.
                return new OperationResult<List<MwdShare>>(null, (ex.InnerException ?? ex).Message, false);
            }
        }

        /// <summary>
        /// In bytes; -1 = no limit.
        /// </summary>
        public static double GetMaxFileSizeLimit(string server)
        {
            // The JSON number is read as a double, so -1 arrives as -1.0.
            return MwdApi.Get<double>(server, "server", "GetMaxFileSizeLimit", MwdApi.Query());
        }

        public static bool IsMapperClientEnabled(string server)
        {
            return MwdApi.Get<bool>(server, "server", "IsMapperClientEnabled", MwdApi.Query());
        }

        public static bool RequireSSL(string server)
        {
            return MwdApi.Get<bool>(server, "server", "RequireSSL", MwdApi.Query());
        }

        public static TwoFactorAuthSettings GetTwoFactorAuthSettings(string server)
        {
            return MwdApi.Get<TwoFactorAuthSettings>(server, "server", "GetTwoFactorAuthSettings", MwdApi.Query());
        }

        public static SupportedAuths GetSupportedAuths(string server)
        {
            return MwdApi.Get<SupportedAuths>(server, "server", "GetSupportedAuths", MwdApi.Query());
        }

        public static bool SupportsMultipleDriveLetters(string server)
        {
            // "v2" fills MwdApi.Get's version parameter, giving api/v2/server/....
            return MwdApi.Get<bool>(server, "server", "SupportsMultipleDriveLetters", MwdApi.Query(), "v2");
        }

        public static bool RequiresEmailAsUsername(string server)
        {
            return MwdApi.Get<bool>(server, "server", "RequiresEmailAsUsername", MwdApi.Query(), "v2");
        }

        public static Task<MwdServerConfig> GetServerConfig(string server, string sessionId)
        {
            return MwdApi.GetAsync<MwdServerConfig>(server, "server", "GetServerConfig", MwdApi.Query("sessionId", sessionId));
        }

        public static Task<MwdServerConfig> GetServerConfigWin(string server, string sessionId)
        {
            return MwdApi.GetAsync<MwdServerConfig>(server, "server", "GetServerConfigWin", MwdApi.Query("sessionId", sessionId));
        }

        /// <summary>
        /// The configuration after sign-in, IsSuccess true. A failure gives IsSuccess false, or
        /// throws when throwIfError is set.
        /// </summary>
        public static MwdServerConfig2 GetServerConfig2(string server, string sessionId, bool throwIfError, bool includeOneDriveSharePointShares)
        {
            try
            {
                // throwIfError is also sent to the server, as True or False.
                var config = MwdApi.Get<MwdServerConfig2>(server, "server", "GetServerConfig2", MwdApi.Query("sessionId", sessionId,
                    "throwIfError", throwIfError, "includeOneDriveSharePointShares", includeOneDriveSharePointShares));
                // IsSuccess is set on the client after deserialization. If the server answers
                // null, this line throws, and without throwIfError the call ends in the failure
                // branch.
                config.IsSuccess = true;
                return config;
            }
            catch (Exception) when (!throwIfError)
            {
                return new MwdServerConfig2 { IsSuccess = false };
            }
        }

        /// <summary>
        /// The configuration before sign-in. A failure gives null, or throws when throwIfError is set.
        /// </summary>
        public static MwdServerConfig GetServerConfigPre(string server, bool throwIfError)
        {
            try
            {
                return MwdApi.Get<MwdServerConfig>(server, "server", "GetServerConfigPre", MwdApi.Query());
            }
            catch (Exception) when (!throwIfError)
            {
                return null;
            }
        }

        public static byte[] GetServerLogo(string server)
        {
            // The logo comes back as raw bytes unless the server answers with JSON, which is then
            // decoded from base64.
            return MwdApi.Get<byte[]>(server, "server", "GetServerLogo", MwdApi.Query());
        }

        public static byte[] GetServerLogoV1(string server)
        {
            return MwdApi.Get<byte[]>(server, "server", "GetServerLogoV1", MwdApi.Query());
        }
    }
}
