/*
 * Status of an accepted command: its state text, such as "InProgress" or "Error", and its error
 * detail.
 */
using Newtonsoft.Json;
using System;

namespace Get.Plugin.RCPay.Models.Transport.DTOs.Responses
{
    public class StatusResponse
    {
        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("exception")]
        public StatusException Exception { get; set; }
    }
}
