using Get.Plugin.RCPay.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Get.Plugin.RCPay.Models
{
    /// <summary>
    /// Keeps each order's invoice in the order's own external data, under the plugin's name.
    /// </summary>
    public static class OrderExternalDataHelper
    {
        /// <summary>
        /// Invoices of all orders, closed and deleted ones included, so that the timer can drop
        /// those.
        /// </summary>
        public static List<OrderToCheck> GetOrdersToCheckList()
        {
            return PluginContext.Operations.GetOrders(true, true)
                .Select(o => PluginContext.Operations.TryGetOrderExternalDataByKey(o, RCPayPlugin.PluginName))
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(JsonConvert.DeserializeObject<OrderToCheck>)
                .ToList();
        }

        /// <summary>
        /// The order's stored invoice, or null.
        /// </summary>
        public static OrderToCheck GetOrderToCheck(Guid orderId)
        {
            var order = PluginContext.Operations.TryGetOrderById(orderId);
            var data = order == null ? null : PluginContext.Operations.TryGetOrderExternalDataByKey(order, RCPayPlugin.PluginName);
            return string.IsNullOrEmpty(data) ? null : JsonConvert.DeserializeObject<OrderToCheck>(data);
        }

        /// <summary>
        /// Stores the invoice on the order, replacing an earlier one. Returns false if the front
        /// refused the change.
        /// </summary>
        public static bool TryAddOrUpdate(IOrder order, OrderToCheck orderToCheck)
        {
            try
            {
                var session = PluginContext.Operations.CreateEditSession();
                session.AddOrderExternalData(RCPayPlugin.PluginName, JsonConvert.SerializeObject(orderToCheck), order);
                PluginContext.Operations.SubmitChanges(PluginContext.Operations.AuthenticateByPin(Settings.Default.iikoUserPin), session);
                return true;
            }
            catch (Exception exc)
            {
                PluginContext.Log.Error($"Cannot store the invoice of order #{order.Number}: {exc}");
                return false;
            }
        }

        /// <summary>
        /// Removes the order's stored invoice, if the order still exists.
        /// </summary>
        public static void DeleteOrderInfo(Guid orderId)
        {
            var order = PluginContext.Operations.TryGetOrderById(orderId);
            if (order == null)
                return;

            var session = PluginContext.Operations.CreateEditSession();
            session.DeleteOrderExternalData(RCPayPlugin.PluginName, order);
            PluginContext.Operations.SubmitChanges(PluginContext.Operations.AuthenticateByPin(Settings.Default.iikoUserPin), session);
        }
    }
}
