/*
 * Client for the transport HTTP API used to close deliveries. The constructor sets the base
 * address from settings and fetches a bearer token at once. Every call then goes through Request,
 * which posts the object as JSON, attaches the token and, on a 401, refreshes the token and
 * repeats the call once. Public methods block on the task's Result and return null for any non-OK
 * status.
 */
using Get.Plugin.RCPay.Models.Transport.DTOs.Requests;
using Get.Plugin.RCPay.Models.Transport.DTOs.Responses;
using Get.Plugin.RCPay.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Get.Plugin.RCPay.Models.Transport.DTOs
{
    public class TransportApiClient
    {
        /// <summary>
        /// Read from settings once, when the type is first used; changing the settings afterwards
        /// does not affect these values.
        /// </summary>
        public static readonly string ApiKey = Settings.Default.TransportApiKey;
        public static readonly Guid OrganizationId = Settings.Default.TransportOganisationId;

        private string _token;
        private readonly HttpClient _httpClient;

        public TransportApiClient()
        {
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(Settings.Default.TransportApiUrl)
            };
            GetToken();
        }

        /// <summary>
        /// Returns the HTTP status and body text instead of throwing on failure codes. Only the 401
        /// cases below and errors from the HTTP call itself throw.
        /// </summary>
        private async Task<KeyValuePair<HttpStatusCode, string>> Request<T>(string url, T requestObject, bool isRepeat = false)
        {
            var requestObjectString = JsonConvert.SerializeObject(requestObject, Formatting.Indented);
            StringContent httpContent = new StringContent(requestObjectString, Encoding.UTF8, "application/json");

            // The token request sets no fresh token. Every other URL sets the current token as the
            // Bearer header on the shared client before posting.
            if (!url.Contains("access_token"))
                _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);

            var response = await _httpClient.PostAsync(url, httpContent);
            // The token request body holds the API login, so it is not logged.
            if (!url.Contains("access_token"))
                PluginContext.Log.Info(requestObjectString);
            var result = await response.Content.ReadAsStringAsync();

            // A 401 caused by the login itself, or any 401 to the token request, is fatal. Any
            // other 401 refreshes the token and repeats the request once; a 401 to the repeat is
            // returned to the caller.
            if (response.StatusCode == HttpStatusCode.Unauthorized && !isRepeat)
            {
                if (result.Contains("Login " + ApiKey + " is not authorized.") || url.Contains("access_token"))
                    throw new Exception("API login is not authorized.");

                // The repeat passes isRepeat as true, so a request is sent at most twice.
                GetToken();
                return await Request(url, requestObject, true);
            }

            return new KeyValuePair<HttpStatusCode, string>(response.StatusCode, result);
        }

        /// <summary>
        /// Clears the token first, so a failure leaves it empty rather than stale. A non-OK reply
        /// throws here, and a 401 to this request throws from Request instead.
        /// </summary>
        private void GetToken()
        {
            _token = string.Empty;
            var response = Request("/api/1/access_token", new AccessTokenRequest(ApiKey)).Result;

            if (response.Key == HttpStatusCode.OK)
            {
                var content = JsonConvert.DeserializeObject<AccessToken>(response.Value);
                _token = content.Token;
            }
            else
                throw new Exception("An error occurred while trying to get a _token.");
        }

        /// <summary>
        /// Returns null on any non-OK status after logging the body; the timer's polling loop
        /// counts that as one attempt.
        /// </summary>
        public StatusResponse CheckOrdersStatus(Guid correlationId)
        {
            var response = Request("/api/1/commands/status", new OrderStatusRequest(OrganizationId, correlationId)).Result;

            if (response.Key == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<StatusResponse>(response.Value);
            else
                PluginContext.Log.Warn(response.Value);

            return null;
        }

        /// <summary>
        /// The returned CorrelationId identifies the close command for CheckOrdersStatus. Null
        /// means the close request did not get an OK reply.
        /// </summary>
        public Response CloseDeliveryOrderByID(Guid orderId)
        {
            var response = Request("/api/1/deliveries/close", new CloseOrderRequest(OrganizationId, orderId)).Result;

            if (response.Key == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<Response>(response.Value);

            PluginContext.Log.Warn(response.Value);
            return null;
        }
    }
}
