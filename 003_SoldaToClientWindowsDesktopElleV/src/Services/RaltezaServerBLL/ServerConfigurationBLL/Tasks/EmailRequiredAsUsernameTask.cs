/*
 * Asks the server whether users must log in with an email address as their username. It sends a
 * GET to a JSON endpoint that returns a bare boolean. Run is wrapped in an unstarted Task so
 * ServerConfiguration can run it in parallel with the drive-letter query. It can also be called
 * directly and blocks on the HTTP call. The OperationResult reports success only when the status
 * indicates success and the body parses. Failures leave Result false, with an empty Message or the
 * exception text.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL.ServerConfigurationBLL.Tasks {
    public class EmailRequiredAsUsernameTask {
        private readonly CookieContainer _cookieContainer;
        private string _serverUrl;
        private Task<OperationResult<bool>> _task;

        public Task<OperationResult<bool>> Task {
            get {
                return _task;
            }
        }

        public EmailRequiredAsUsernameTask(string serverUrl, CookieContainer cookieContainer) {
            _cookieContainer = cookieContainer;
            _serverUrl = serverUrl;
            // Cold task over Run; nothing is sent until Start is called on it.
            _task = new Task<OperationResult<bool>>(Run);
        }

        public OperationResult<bool> Run() {
            OperationResult<bool> operationResult = new OperationResult<bool>();
            // Uses the shared cookie container, so the request carries the same session cookies as
            // the caller's other requests.
            var httpClientHandler = new HttpClientHandler {
                CookieContainer = _cookieContainer,
            };

            using ( var client = new HttpClient(httpClientHandler) ) {
                client.BaseAddress = new Uri(_serverUrl);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                try {
                    // The path is relative, so it is appended to BaseAddress. Blocking on .Result
                    // turns any failure into an AggregateException that the catch below handles.
                    HttpResponseMessage response = client.GetAsync("api/v2/server/RequiresEmailAsUsername").Result;
                    if ( response.IsSuccessStatusCode ) {
                        //Read and convert the JSON response to a bool
                        operationResult.Result = JsonConvert.DeserializeObject<bool>(response.Content.ReadAsStringAsync().Result);
                        operationResult.Success = true;
                    }
                    else {
                        // A non-success status gives an empty message, so only an exception leaves
                        // any text to report.
                        operationResult.Message = "";
                        operationResult.Success = false;
                    }
                }
                catch ( Exception ex ) {
                    // Assigns false to both Success and Result in one statement.
                    operationResult.Result = operationResult.Success = false;
                    operationResult.Message = ex.ToString();
                }
            }
            return operationResult;
        }
    }
}
