/*
 * Makes one blocking GET to the server's GetSupportedAuths endpoint and turns the JSON answer into
 * an OperationResult. It shares the given cookie container, so the caller's cookies travel with
 * the request and any set by the answer land there.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL.ServerConfigurationBLL.Models;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Services.RaltezaServerBLL.ServerConfigurationBLL.Tasks {
    /// <summary>
    /// Asks the server which login methods it supports.
    /// </summary>
    public class GetSupportedAuthsTask {
        private readonly CookieContainer _cookieContainer;
        private string _serverUrl;

        public GetSupportedAuthsTask(string serverUrl, CookieContainer cookieContainer) {
            _cookieContainer = cookieContainer;
            _serverUrl = serverUrl;
        }

        public OperationResult<SupportedAuthenticationsModel> Run() {
            // A non-success status code sets no field here, so the result keeps whatever a new
            // OperationResult starts with.
            OperationResult<SupportedAuthenticationsModel> operationResult = new OperationResult<SupportedAuthenticationsModel>();
            var httpClientHandler = new HttpClientHandler {
                CookieContainer = _cookieContainer,
            };

            using (var client = new HttpClient(httpClientHandler)) {
                client.BaseAddress = new Uri(_serverUrl);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                try {
                    // .Result blocks the calling thread until the request finishes. A failed
                    // request surfaces as an AggregateException, which the catch below takes.
                    HttpResponseMessage response = client.GetAsync("api/v1/server/GetSupportedAuths").Result;
                    if (response.IsSuccessStatusCode) {
                        operationResult.Result = JsonConvert.DeserializeObject<SupportedAuthenticationsModel>(response.Content.ReadAsStringAsync().Result);
                        // A body of "null" deserializes to null, which counts as failure.
                        operationResult.Success = operationResult.Result != null;
                    }
                }
                catch (Exception ex) {
                    operationResult.Success = false;
                    // ToString keeps the stack trace and inner exceptions in the message.
                    operationResult.Message = ex.ToString();
                }
            }
            return operationResult;
        }
    }
}
