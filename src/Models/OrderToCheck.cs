using Get.Plugin.RCPay.Models.RCPay.DTOs;
using System;

namespace Get.Plugin.RCPay.Models
{
    /// <summary>
    /// An RCPay invoice made for an order, kept as JSON in the order's external data until the
    /// timer has applied its outcome.
    /// </summary>
    public class OrderToCheck
    {
        public OrderToCheck()
        {
        }

        public OrderToCheck(Guid orderId, int orderNumber, Data data, decimal orderResultSum)
        {
            OrderId = orderId;
            OrderNumber = orderNumber;
            RCPayOrderNumber = data.Number;
            PaymentUrl = data.PaymentUrl;
            OrderResultSum = orderResultSum;
        }

        public Guid OrderId { get; set; }

        public int OrderNumber { get; set; }

        /// <summary>
        /// The invoice's number at RCPay.
        /// </summary>
        public string RCPayOrderNumber { get; set; }

        /// <summary>
        /// The amount the invoice was made for.
        /// </summary>
        public decimal OrderResultSum { get; set; }

        public string PaymentUrl { get; set; }
    }
}
