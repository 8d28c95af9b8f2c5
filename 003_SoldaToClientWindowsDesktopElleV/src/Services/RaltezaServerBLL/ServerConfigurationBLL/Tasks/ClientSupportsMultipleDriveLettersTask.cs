/*
 * Asks the server whether the client may use more than one drive letter. It sends a GET to a JSON
 * endpoint whose body is a bare boolean. The work is wrapped in an unstarted Task so
 * ServerConfiguration can start it alongside other queries. Run can also be called directly and
 * blocks until the reply arrives. Success is set only on a success status whose body parses.
 * Otherwise Result is false and Message is empty or holds the exception text.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL.ServerConfigurationBLL.Tasks {
    public class ClientSupportsMultipleDriveLettersTask {
        private readonly CookieContainer _cookieContainer;
        private string _serverUrl;
        private Task<OperationResult<bool>> _task;

        public Task<OperationResult<bool>> Task {
            get {
                return _task;
            }
        }

        public ClientSupportsMultipleDriveLettersTask(string serverUrl, CookieContainer cookieContainer) {
            _cookieContainer = cookieContainer;
            _serverUrl = serverUrl;
            // Wraps Run in a cold task; a caller must call Start before waiting on it.
            _task = new Task<OperationResult<bool>>(Run);
        }

        public OperationResult<bool> Run() {
            OperationResult<bool> operationResult = new OperationResult<bool>();
            // Sharing the caller's cookie container sends its session cookies with the request and
            // keeps any cookies the server returns.
            var httpClientHandler = new HttpClientHandler {
                CookieContainer = _cookieContainer,
            };

            using (var client = new HttpClient(httpClientHandler)) {
                client.BaseAddress = new Uri(_serverUrl);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                try {
                    // .Result blocks until the reply arrives. A failed request surfaces as an
                    // AggregateException, which the catch below handles.
                    HttpResponseMessage response = client.GetAsync("api/v2/server/SupportsMultipleDriveLetters").Result;
                    if (response.IsSuccessStatusCode) {
                        //Read and convert the JSON response to a bool
                        operationResult.Result = JsonConvert.DeserializeObject<bool>(response.Content.ReadAsStringAsync().Result);
                        operationResult.Success = true;
                    }
                    else {
                        operationResult.Message = "";
                        operationResult.Success = false;
                    }
                }
                catch ( Exception ex ) {
                    // The chained assignment sets both Success and Result to false.
                    operationResult.Result = operationResult.Success = false;
                    operationResult.Message = ex.ToString();
                }
            }
            return operationResult;
        }
    }
}
