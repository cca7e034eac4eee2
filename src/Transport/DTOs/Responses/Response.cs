/*
 * Base reply carrying the correlation id that status polling refers to.
 */
using Newtonsoft.Json;
using System;

namespace Get.Plugin.RCPay.Models.Transport.DTOs.Responses
{
    public class Response
    {
        [JsonProperty("correlationId")]
        public Guid CorrelationId { get; set; }
    }
}
