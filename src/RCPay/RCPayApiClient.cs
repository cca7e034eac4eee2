/*
 * Calls the RCPay cashier API over one HttpClient whose base address and timeout come from
 * settings. The public methods block on the private Get and Post tasks, which ensure a bearer
 * token, send the request, log it and deserialize the reply. Any failure inside Get or Post is
 * logged and yields default, which the public methods turn into exceptions. The token sits in a
 * static field shared by all instances and is fetched through Post with the token flag, which
 * skips the bearer header and the token check.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using Get.Plugin.RCPay.Models.RCPay.DTOs;
using Get.Plugin.RCPay.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Get.Plugin.RCPay.Models.RCPay
{
    public class RCPayApiClient : IDisposable
    {
        #region Private Fields

        private readonly HttpClient _httpClient;
        /// <summary>
        /// Static, so every client instance shares one token; GetOrUpdateToken fills it and clears
        /// it when a token reply has no access token.
        /// </summary>
        private static ResponseToken _currentToken;

        #endregion

        #region Constructor

        public RCPayApiClient()
        {
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(Settings.Default.BaseUrl),
                Timeout = TimeSpan.FromSeconds(Settings.Default.RequestsTimeOut)
            };
            // Each new client discards the shared token, so the first request after construction
            // fetches a fresh one.
            _currentToken = null;
        }

        #endregion
        #region Public Methods
        
        /// <summary>
        /// With tokenIsExpired set, always asks for a new username-grant token; otherwise only when
        /// none is held. A null reply or one without AccessToken clears the field and throws with
        /// the reply's message and error fields; called from Get or Post, that exception lands in
        /// their catch and they return default.
        /// </summary>
        private void GetOrUpdateToken(bool tokenIsExpired = false)
        {
            if (tokenIsExpired)
                _currentToken = Post<ResponseToken>(new RequestToken(GrantTypes.UserName,
                                       Settings.Default.ClientId,
                                       Settings.Default.ClientSecret,
                                       "",
                                       Settings.Default.RCUserName), "oauth/token", true).Result;

            // Also runs after a forced refresh that came back null, giving that case a second
            // request.
            if (_currentToken == null)
                _currentToken = Post<ResponseToken>(new RequestToken(GrantTypes.UserName,
                                                                 Settings.Default.ClientId,
                                                                 Settings.Default.ClientSecret,
                                                                 "",
                                                                 Settings.Default.RCUserName), "oauth/token", true).Result;
            if (_currentToken == null || string.IsNullOrEmpty(_currentToken.AccessToken))
            {
                var errorMessage = $"Generating QR error: {_currentToken?.Message}, {_currentToken?.Error}, {_currentToken?.ErrorDescription}";
                _currentToken = null;
                throw new Exception(errorMessage);
            }
        }

        public Data GenerateQrCode(IOrder order)
        {
            // The reply is read straight into Data; a null result, which Post returns on any
            // failure, becomes an exception here.
            var data = Post<Data>(new RequestNewOrder(order.Items), "api/v1/cashier/orders/client-payment", false).Result;
            if (data == null)
                throw new Exception("Generating QR error");
            return data;
        }

        public Data GetOrderStatus(string rcOrderNumber)
        {
            // Get returns null on any failure, so both that and a reply without data reach the
            // throw below.
            var response = Get<ResponseOrder>("api/v1/cashier/orders/" + rcOrderNumber).Result;

            if(response?.Data == null)
                throw new Exception($"Generating QR error: {response?.Message}{(response?.Errors != null ? " " + string.Join(";", response.Errors.Select(x => x.FieldInfo)) : "")}");

            return response.Data;
        }

        #endregion

        #region Private Methods

        private async Task<T> Get<T>(string requestUri)
        {
            try
            {
                GetOrUpdateToken();
                PluginContext.Log.Info($"Request GET to RCPay [{requestUri}]");

                HttpResponseMessage response;
                using (var request = new HttpRequestMessage(HttpMethod.Get, requestUri))
                {
                    // The header is set per request from the shared token, so a token replaced by
                    // another call applies to the next request.
                    request.Headers.Add("Authorization", "Bearer " + _currentToken.AccessToken);
                    response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                }
                var content = await response.Content.ReadAsStringAsync();

                // A rejected token is replaced, but the response still fails the status check
                // below, so this call returns default and the next one uses the new token.
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                    GetOrUpdateToken(true);

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Unable to execute GET request [{response.StatusCode}]:\n{content}");
                }
                PluginContext.Log.Info($"Response from RCPay:\n  '{content}'");

                return JsonConvert.DeserializeObject<T>(content);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Got exception in GET request:", ex);
                // default(T) is null for the reference types used here, which the public methods
                // check.
                return default(T);
            }
        }

        private async Task<T> Post<T>(object objToSent, string requestUri, bool isTokenRequest = false)
        {
            try
            {
                // Token requests skip this step, which keeps GetOrUpdateToken from calling itself
                // through Post.
                if (!isTokenRequest)
                    GetOrUpdateToken();

                var jsonStr = JsonConvert.SerializeObject(objToSent);
                var contentForRequest = new StringContent(jsonStr, Encoding.UTF8, "application/json");
                // The token request body holds the client secret, so for it only the URI is
                // logged.
                PluginContext.Log.Info(isTokenRequest
                    ? $"Request POST to RCPay [{requestUri}]"
                    : $"Request POST to RCPay [{requestUri}]:\n '{jsonStr}'");

                HttpResponseMessage response;
                using (var request = new HttpRequestMessage(HttpMethod.Post, requestUri))
                {
                    request.Content = contentForRequest;
                    // The token endpoint is called without a bearer header.
                    if(!isTokenRequest)
                        request.Headers.Add("Authorization", "Bearer " + _currentToken.AccessToken);
                    response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                }
                var content = await response.Content.ReadAsStringAsync();

                // A 401 or 403 on the token request itself is forced to OK, so the refused token
                // reply is deserialized and carries its reasons to GetOrUpdateToken. On any other
                // request it fetches a fresh token, and this request still fails below and returns
                // default, as in Get; only the next call uses the new token.
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                {
                    if (!isTokenRequest)
                        GetOrUpdateToken(true);
                    else
                        response.StatusCode = HttpStatusCode.OK;
                }
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Unable to execute POST request [{response.StatusCode}]:\n{content}");
                }
                if (!isTokenRequest)
                    PluginContext.Log.Info($"Response from RCPay:\n  '{content}'");

                return JsonConvert.DeserializeObject<T>(content);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Got exception in POST request:", ex);
                return default(T);
            }
        }
        #endregion




        /// <summary>
        /// Releases the HttpClient; the static token stays for other instances until a constructor
        /// clears it.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
