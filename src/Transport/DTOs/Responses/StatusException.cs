/*
 * Error detail in a status reply; only its message text is read.
 */
using Newtonsoft.Json;

namespace Get.Plugin.RCPay.Models.Transport.DTOs.Responses
{
    public class StatusException
    {
        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
