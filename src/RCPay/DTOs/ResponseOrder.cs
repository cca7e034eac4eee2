/*
 * Shapes of RCPay order replies. ResponseOrder wraps Data, which inherits the lines of Items and
 * adds number, status and payment URL, plus a message and a list of Field entries whose names
 * GetOrderStatus joins into its error text.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using System.Collections.Generic;

namespace Get.Plugin.RCPay.Models.RCPay.DTOs
{
    public class Data : Items
    {
        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("payment_url")]
        public string PaymentUrl { get; set; }
    }

    public class ResponseOrder
    {
        [JsonProperty("data")]
        public Data Data { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("errors")]
        public List<Field> Errors { get; set; }
    }

    public class Field
    {
        [JsonProperty("field")]
        public string FieldInfo { get; set; }
    }
}
