/*
 * Body for polling a command: the organization id plus the correlation id returned when the
 * command was accepted.
 */
using Newtonsoft.Json;
using System;

namespace Get.Plugin.RCPay.Models.Transport.DTOs.Requests
{
    public class OrderStatusRequest : Request
    {
        [JsonProperty("correlationId")]
        public Guid CorrelationId { get; set; }

        public OrderStatusRequest(Guid organizationId, Guid correlationId) : base (organizationId)
        {
            CorrelationId = correlationId;
        }
    }
}
