/*
 * Calls the Duo Auth API v2 endpoints directly through DuoApi, using the integration key, secret
 * key and host given at construction. Each method builds a fresh DuoApi and parameter dictionary
 * and makes one ApiCall with timeout 0 and the current UTC time. It then deserializes the JSON
 * body with Json.NET into the matching response type and copies the HTTP status code onto it.
 * PreAuth supplies devices, Auth returns a txid, and AuthStatus polls that txid. Every exception
 * is logged and rethrown unchanged.
 */
using AlviZa.LogServiceBLL;
using SoldaTo.Client.Windows.Desktop.BLL.DuoApiController;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;

namespace SoldaTo.Client.Windows.Desktop.BLL
{
    public class DuoServerLegacy : IDuoServer
    {
        private string _ikey = string.Empty;
        private string _skey = string.Empty;
        private string _host = string.Empty;
        /// <summary>
        /// All four values are set once in the constructor and reused for every request. An empty
        /// _ipAddress means no ipaddr parameter is sent.
        /// </summary>
        private string _ipAddress = string.Empty;

        /// <summary>
        /// Stores the values as given; nothing is checked until a request is made.
        /// </summary>
        public DuoServerLegacy(string IKey, string SKey, string Host, string IpAddress)
        {
            _ikey = IKey;
            _skey = SKey;
            _host = Host;
            _ipAddress = IpAddress;
        }

        /// <summary>
        /// Sends a GET to /auth/v2/check with no parameters and returns the deserialized reply.
        /// </summary>
        public DuoCheckResponse Check()
        {
            Log.LogInformation("DuoCheckResponse DuoServer.Check()");
            DuoCheckResponse response = null;
            try
            {
                // A new DuoApi is built on every call from the stored keys and host, so no
                // instance is shared between methods.
                DuoApi duoApi = new DuoApi(_ikey, _skey, _host);
                Log.LogInformation("Create new DuoApi object");

                // Create the required parameters for the API request
                var parameters = new Dictionary<string, string>();
                Log.LogInformation("Create new empty parameters dictionary");

                Log.LogInformation(string.Format("API: /auth/v2/check, Parameters: Empty, TimeOut: 0, DateTime: {0}", DateTime.UtcNow));

                // Generate the request and get the response
                HttpStatusCode statusCode;
                // Blocks until DuoApi returns. The status code comes back through the out
                // parameter, because it is not part of the JSON body, and is attached to the
                // result below.
                string responseString = duoApi.ApiCall("GET", "/auth/v2/check", parameters, 0, DateTime.UtcNow, out statusCode);

                // Deserialize the result
                Log.LogInformation("Deserialize the result");
                // If Json.NET yields null for the body, the StatusCode assignment below throws,
                // and the catch block logs and rethrows that exception.
                response = JsonConvert.DeserializeObject<DuoCheckResponse>(responseString);

                Log.LogInformation("Status Code: " + statusCode.ToString());

                // Set additional data from the action result back to the object
                response.StatusCode = statusCode;

                // There was a valid call to the Duo service, return response
                Log.LogInformation("DuoCheckResponse.Check(), Result");
                // Each reply field is logged only when present. Valid is always logged and reads
                // false when stat is null.
                if (null != response.code) Log.LogInformation("Code: " + response.code);
                if (null != response.message) Log.LogInformation("Message: " + response.message);
                if (null != response.response) Log.LogInformation("Response.Time: " + response.response.time);
                if (null != response.stat) Log.LogInformation("Stat: " + response.stat);
                Log.LogInformation("Status Code: " + response.StatusCode);
                Log.LogInformation("Valid: " + response.Valid);
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                // A bare throw keeps the original stack trace while the exception is still
                // recorded in the log.
                throw;
            }

            return response;
        }

        /// <summary>
        /// Posts the username, plus the client IP when one was given, to /auth/v2/preauth. The
        /// returned devices list has the same shape as the list that DuoWindow takes in its
        /// constructor.
        /// </summary>
        public DuoPreAuthResponse PreAuth(string username)
        {
            Log.LogInformation(string.Format("DuoPreAuthResponse DuoServer.PreAuth(username={0})", username));
            DuoPreAuthResponse response = null;
            try
            {
                Log.LogInformation("Create new DuoApi object");
                DuoApi duoApi = new DuoApi(_ikey, _skey, _host);

                // Create the required parameters for the API request
                var parameters = new Dictionary<string, string>();
                // The username is always added, even when it is null or empty.
                parameters["username"] = username;

                // If there is an ip address passed to this call, use this as the client ip address to Duo
                if (!string.IsNullOrEmpty(_ipAddress))
                {
                    parameters["ipaddr"] = _ipAddress;
                }

                Log.LogInformation("Create Parameters Dictionary, Parameters:");
                // Writes every parameter value to the log in plain text, including the username
                // and ipaddr.
                foreach (var parameter in parameters) Log.LogInformation(string.Format("Key: {0}, Value: {1}", parameter.Key, parameter.Value));

                Log.LogInformation(string.Format("API: /auth/v2/preauth, Parameters: (not empty), TimeOut: 0, DateTime: {0}", DateTime.UtcNow));

                HttpStatusCode statusCode;

                // Generate the request and get the response
                string responseString = duoApi.ApiCall("POST", "/auth/v2/preauth", parameters, 0, DateTime.UtcNow, out statusCode);

                // Deserialize the result
                Log.LogInformation("Deserialize the result");
                response = JsonConvert.DeserializeObject<DuoPreAuthResponse>(responseString);

                Log.LogInformation("Status Code: " + statusCode.ToString());

                // Set additional data from the action result back to the object
                response.StatusCode = statusCode;

                // There was a valid call to the Duo service, return response
                Log.LogInformation("DuoPreAuthResponse.PreAuth(), Result");
                // Each nested field is checked for null before it is logged, so a reply without a
                // response object still reaches the return.
                if (null != response.response)
                {
                    Log.LogInformation("DuoPreAuthResponse.Response.Devices: ");
                    if (null != response.response.devices)
                    {
                        // Logs each device's multi-line ToString text as its own entry, starting
                        // with a newline.
                        foreach (var device in response.response.devices) Log.LogInformation(Environment.NewLine + device.ToString());
                    }
                    if (null != response.response.enroll_portal_url) Log.LogInformation("DuoPreAuthResponse.Response.enroll_portal_url: " + response.response.enroll_portal_url);
                    if (null != response.response.result) Log.LogInformation("DuoPreAuthResponse.Response.result: " + response.response.result);
                    if (null != response.response.status_msg) Log.LogInformation("DuoPreAuthResponse.Response.status_msg: " + response.response.status_msg);
                }
                if (null != response.stat) Log.LogInformation("DuoPreAuthResponse.stat: " + response.stat);
                Log.LogInformation("DuoPreAuthResponse.StatusCode: " + response.StatusCode);
                Log.LogInformation("DuoPreAuthResponse.Valid: " + response.Valid);
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Starts an authentication with one factor. With async "1", the reply carries a txid to
        /// poll through AuthStatus rather than the final outcome.
        /// </summary>
        public DuoAuthResponse Auth(bool async, string username, string factor, string device, string passcode)
        {
            // The passcode is masked as "****" only when it has a value; a null or empty passcode
            // is logged as it is.
            Log.LogInformation(string.Format("DuoAuthResponse DuoServer.Auth(async={0}, username={1}, factor={2}, device={3}, passcode={4})", async, username, factor, device, string.IsNullOrEmpty(passcode) ? passcode : "****"));
            DuoAuthResponse response = null;
            try
            {
                Log.LogInformation("Create new DuoApi object");
                DuoApi duoApi = new DuoApi(_ikey, _skey, _host);

                // Create the required parameters for the API request
                var parameters = new Dictionary<string, string>();

                // Always pass the POST back to server in async mode
                parameters["async"] = async == true ? "1" : "0";

                parameters["username"] = username;
                parameters["factor"] = factor;

                // Push, SMS and phone send the device id; the passcode factor sends only the
                // passcode. Auto and any unknown factor send neither. For example, factor "sms"
                // with device "D1" adds device=D1, and the passcode argument is ignored.
                if (factor == DuoAuthFactorType.Push || factor == DuoAuthFactorType.Sms || factor == DuoAuthFactorType.Phone)
                {
                    // If sending a request with a device name, Duo only supports 1 type of authentication factor per phone number/device name.
                    parameters["device"] = device;
                }
                else if (factor == DuoAuthFactorType.Passcode)
                {
                    parameters["passcode"] = passcode;
                }

                // If there is an ip address passed to this call, use this as the client ip address to Duo
                if (!string.IsNullOrEmpty(_ipAddress))
                {
                    parameters["ipaddr"] = _ipAddress;
                }

                Log.LogInformation("Create Parameters Dictionary, Parameters:");
                // Masks the value by key, so the passcode never reaches the log while every other
                // value is written as sent.
                foreach (var parameter in parameters) Log.LogInformation(string.Format("Key: {0}, Value: {1}", parameter.Key, parameter.Key == "passcode" ? "****" : parameter.Value));

                Log.LogInformation(string.Format("API: /auth/v2/auth, Parameters: (not empty), TimeOut: 0, DateTime: {0}", DateTime.UtcNow));

                HttpStatusCode statusCode;

                // Generate the request and get the response  
                string responseString = duoApi.ApiCall("POST", "/auth/v2/auth", parameters, 0, DateTime.UtcNow, out statusCode);

                // The status code is logged here before deserialization, so it is recorded even if
                // deserialization then throws.
                Log.LogInformation("Status Code: " + statusCode.ToString());

                // Deserialize the result
                response = JsonConvert.DeserializeObject<DuoAuthResponse>(responseString);

                // Set additional data from the action result back to the object
                response.StatusCode = statusCode;

                // There was a valid call to the Duo service, return response
                if (null != response.response && null != response.response.txid) Log.LogInformation("DuoAuthResponse.response.txid: " + response.response.txid);
                if (null != response.stat) Log.LogInformation("DuoAuthResponse.stat: " + response.stat);
                Log.LogInformation("DuoAuthResponse.StatusCode: " + response.StatusCode);
                Log.LogInformation("DuoAuthResponse.Valid: " + response.Valid);
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Polls one transaction by txid with a GET to /auth/v2/auth_status. Apart from exceptions
        /// it writes nothing to the log, so repeated polls add no log lines.
        /// </summary>
        public DuoAuthStatusResponse AuthStatus(string txid)
        {
            DuoAuthStatusResponse response = null;
            try
            {
                DuoApi duoApi = new DuoApi(_ikey, _skey, _host);

                // Create the required parameters for the API request
                var parameters = new Dictionary<string, string>();
                parameters["txid"] = txid;

                // Generate the request and get the response
                HttpStatusCode statusCode;
                // Each poll is a separate blocking request. Callers compare response.result with
                // the DuoAuthResultType values.
                string responseString = duoApi.ApiCall("GET", "/auth/v2/auth_status", parameters, 0, DateTime.UtcNow, out statusCode);

                // Deserialize the result
                response = JsonConvert.DeserializeObject<DuoAuthStatusResponse>(responseString);

                // Set additional data from the action result back to the object
                response.StatusCode = statusCode;
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                throw;
            }

            return response;
        }        
    }
}
