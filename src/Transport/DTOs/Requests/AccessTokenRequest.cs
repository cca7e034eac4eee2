/*
 * Body of the token request, sent as JSON with the API login under "apiLogin".
 */
using Newtonsoft.Json;

namespace Get.Plugin.RCPay.Models.Transport.DTOs.Requests
{
    public class AccessTokenRequest
    {
        [JsonProperty("apiLogin")]
        public string ApiLogin { get; set; }
        public AccessTokenRequest(string apiLogin)
        {
            ApiLogin = apiLogin;
        }
    }
}
