/*
 * Gathers the login-related configuration a server advertises. The constructor builds, but does
 * not start, a task wrapping GetLoginConfigurationModel. A caller can start and await that task
 * through LoginConfigurationModelTask, or call the method directly. The method first fetches the
 * supported authentication methods. Only if that succeeds does it query two more flags in parallel
 * and merge all the answers into one LoginConfigurationModel.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL.ServerConfigurationBLL.Models;
using SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL.ServerConfigurationBLL.Tasks;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using System.Net;
using System.Threading.Tasks;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL.ServerConfigurationBLL {
    public class ServerConfiguration : ServerServiceBase, IServerConfiguration {
        private readonly CookieContainer _cookieContainer;
        private Task<OperationResult<LoginConfigurationModel>> _loginConfigurationModelTask;

        public Task<OperationResult<LoginConfigurationModel>> LoginConfigurationModelTask {
            get {
                return _loginConfigurationModelTask;
            }
        }

        public ServerConfiguration(string serverUrl, CookieContainer cookieContainer) : base(serverUrl) {
            _cookieContainer = cookieContainer;
            // The task is created cold, so nothing runs until a caller calls Start on it, and it
            // can be started only once.
            _loginConfigurationModelTask = new Task<OperationResult<LoginConfigurationModel>>(GetLoginConfigurationModel);
        }

        public OperationResult<LoginConfigurationModel> GetLoginConfigurationModel() {
            OperationResult<LoginConfigurationModel> result = new OperationResult<LoginConfigurationModel>();
            result.Result = new LoginConfigurationModel();

            // _serverUrl comes from ServerServiceBase, which has already expanded a bare server
            // name into a full URL.
            GetSupportedAuthsTask supportedAuthsTask = new GetSupportedAuthsTask(_serverUrl, _cookieContainer);
            OperationResult<SupportedAuthenticationsModel> result1 = supportedAuthsTask.Run();
            //if successfully got server auth support then get the additional config settings
            if (result1.Success) {
                //Initialize the remaining server settings
                var emailRequiredAsUsernameTask = new EmailRequiredAsUsernameTask(_serverUrl, _cookieContainer).Task;
                // Both requests are started before the wait so they run at the same time. WaitAll
                // then blocks the calling thread until both have finished.
                emailRequiredAsUsernameTask.Start();

                var clientSupportsMultipleDriveLettersTask = new ClientSupportsMultipleDriveLettersTask(_serverUrl, _cookieContainer).Task;
                clientSupportsMultipleDriveLettersTask.Start();

                System.Threading.Tasks.Task.WaitAll(emailRequiredAsUsernameTask, clientSupportsMultipleDriveLettersTask);

                //fill out the server configuration result
                result.Result.ADFSEnabled = result1.Result.ADFSEnabled;
                // The authentication fields are copied even if one of the two flag requests below
                // fails.
                result.Result.ADFSRequired = result1.Result.ADFSRequired;
                result.Result.SAMLEnabled = result1.Result.SAMLEnabled;
                result.Result.SAMLRequired = result1.Result.SAMLRequired;
                result.Result.UseCustomLoginProvider = result1.Result.UseCustomLoginProvider;

                OperationResult<bool> emailRequiredResult = emailRequiredAsUsernameTask.Result;
                // If a flag request fails, the model keeps its default value for that flag.
                if (emailRequiredResult.Success) {
                    result.Result.EmailRequired = emailRequiredResult.Result;
                }

                OperationResult<bool> multipleDriveLettersResult = clientSupportsMultipleDriveLettersTask.Result;
                if (multipleDriveLettersResult.Success) {
                    result.Result.SupportsMultipleDriveLetters = multipleDriveLettersResult.Result;
                }

                // Success is true only when all three requests succeeded. Example: authentication
                // and email succeed but the drive-letter call returns 500. Then Success is false,
                // yet Result still holds the authentication fields and EmailRequired.
                result.Success = (emailRequiredResult.Success && multipleDriveLettersResult.Success);
            }
            else {
                // Result still holds an empty LoginConfigurationModel, not null.
                result.Success = false;
            }
            return result;
        }
    }
}
