/*
 * Token reply: the base correlation id plus the bearer token string.
 */
using Newtonsoft.Json;

namespace Get.Plugin.RCPay.Models.Transport.DTOs.Responses
{
    public class AccessToken : Response
    {
        [JsonProperty("token")]
        public string Token { get; set; }
    }
}
