/*
 * Body for closing a delivery: the inherited organization id plus the delivery's id under
 * "orderId".
 */
using Newtonsoft.Json;
using System;

namespace Get.Plugin.RCPay.Models.Transport.DTOs.Requests
{
    public class CloseOrderRequest : Request
    {
        [JsonProperty("orderId")]
        public Guid OrderId { get; set; }

        public CloseOrderRequest(Guid organizationId, Guid orderId) : base(organizationId)
        {
            OrderId = orderId;
        }
    }
}
