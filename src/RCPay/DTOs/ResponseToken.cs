using Newtonsoft.Json;

namespace Get.Plugin.RCPay.Models.RCPay.DTOs
{
    /// <summary>
    /// The token reply. A refused request has no access token and carries message, error and
    /// error_description instead.
    /// </summary>
    public class ResponseToken
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("error_description")]
        public string ErrorDescription { get; set; }
    }
}
