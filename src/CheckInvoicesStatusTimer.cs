/*
 * Polls payment-invoice statuses on a timer and turns paid invoices into payments on the matching
 * front orders. StartTimer sets up a repeating System.Timers.Timer whose handler, OnTimedEvent,
 * takes the list of orders still awaiting an invoice and queries RCPayPlugin.RCPayClient once per
 * order. On "paid" it replaces or adjusts the order's payments with one of the RCPay payment type
 * for the invoice total, then either pays the order or marks a delivery delivered and closes it
 * through TransportApiClient. Canceled and expired invoices only have their stored order data
 * deleted. All edits use the PIN credentials in _credentials, and _isWorking keeps one pass at a
 * time.
 */
using Get.Plugin.RCPay.Models.Transport.DTOs;
using Get.Plugin.RCPay.Models.Transport.DTOs.Responses;
using Get.Plugin.RCPay.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Extensions;
using System;
using System.Linq;
using System.Threading;
using Timer = System.Timers.Timer;

namespace Get.Plugin.RCPay.Models
{
    public class CheckInvoicesStatusTimer
    {
        #region Private fields

        /// <summary>
        /// Created only by StartTimer and only when CloseDeliveryOrder is set. Its constructor
        /// already requests an access token, so a token failure surfaces as an exception from
        /// StartTimer.
        /// </summary>
        private static TransportApiClient _transportApiClient;
        /// <summary>
        /// Kept in a static field so the running timer stays referenced after StartTimer returns.
        /// </summary>
        private static Timer _timer;
        /// <summary>
        /// Cleared in OnTimedEvent's finally block, so even a pass that fails or returns early lets
        /// the next tick run. It is public, so other code can read or change it.
        /// </summary>
        public static bool _isWorking = false;

        /// <summary>
        /// The PIN from settings is authenticated by this static initializer when the class is
        /// first touched, before StartTimer's body runs. If that call throws, the type fails to
        /// initialize and every later use of the class throws TypeInitializationException. Every
        /// payment, delete, pay and edit-session submit below passes these credentials.
        /// </summary>
        private static readonly Resto.Front.Api.Data.Security.ICredentials _credentials =
           PluginContext.Operations.AuthenticateByPin(Settings.Default.iikoUserPin);

        #endregion

        #region Public methods

        /// <summary>
        /// Must be called before any checking happens. The interval setting is in seconds, so a
        /// value of 30 gives a 30000 ms timer, and the first pass runs one full interval after the
        /// call, not at once.
        /// </summary>
        public static void StartTimer()
        {
            if (Settings.Default.CloseDeliveryOrder)
                _transportApiClient = new TransportApiClient();

            _timer = new Timer(Settings.Default.CheckTimerTimeOut * 1000);
            _timer.Elapsed += OnTimedEvent;
            // AutoReset fires the event again even if the previous run has not finished. Such a
            // tick finds _isWorking set and returns, so two passes never run at once.
            _timer.AutoReset = true;
            _timer.Enabled = true;

            PluginContext.Log.Info("!!!! ------ Check transactions timer started ------ !!!!");
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Runs on a thread-pool thread for each tick. One pass walks every order returned by the
        /// helper. Within an order, an attempt that fails with the edit-session-in-use message is
        /// repeated, so a busy order holds up the rest of the pass.
        /// </summary>
        private static void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            if (_isWorking)
                return;
            _isWorking = true;
            try
            {
                var orders = OrderExternalDataHelper.GetOrdersToCheckList();

                // A return from inside this try still runs the finally block, so an empty or null
                // list releases _isWorking.
                if (orders == null || orders.Count() < 1)
                    return;

                PluginContext.Log.Info("Trying to check invoces...");

                foreach (var orderExternalDataItem in orders)
                {
                    // Проверяем статус заказа в ЦРМ Ревизион
                    var data = RCPayPlugin.RCPayClient.GetOrderStatus(orderExternalDataItem.RCPayOrderNumber);
                    // The invoice status was fetched once, outside the retry loop, so every retry
                    // for this order reuses the same answer. An exception from that fetch escapes
                    // to the outer catch and ends the whole pass.
                    var orderId = Guid.Empty;
                    // orderId and orderNumber stay empty and zero until set inside the attempt,
                    // and they are what the error messages in the catch below report.
                    long orderNumber = 0;

                    var exceptionMessage = string.Empty;
                    // The first attempt runs at once and each repeat waits 3 seconds first.
                    // Attempts continue for as long as each one fails with the edit-session-in-use
                    // message, with no count limit.
                    int tryCount = 0;
                    do
                    {
                        if (tryCount != 0)
                            Thread.Sleep(3000);

                        tryCount += 1;
                        try
                        {
                            // Cleared on every attempt so that an attempt which succeeds ends the
                            // do-while; a stale message would repeat it.
                            exceptionMessage = string.Empty;

                            PluginContext.Log.Info($"Invoce {orderExternalDataItem.OrderId} ({orderExternalDataItem.OrderNumber})[{orderExternalDataItem.RCPayOrderNumber}] has status '{data.Status}'");

                            // Set before the switch so that catch messages can name the order even
                            // when the failure happens early in the attempt.
                            orderNumber = orderExternalDataItem.OrderNumber;

                            // Any status other than paid, canceled or expired matches no case, and
                            // the order is left untouched in this pass.
                            switch (data.Status)
                            {
                                // Счет оплачен, добавляем оплату
                                case "paid":
                                    var order = PluginContext.Operations.TryGetOrderById(orderExternalDataItem.OrderId);
                                    if (order == null)
                                    {
                                        PluginContext.Log.Info($"There is no order with number {orderExternalDataItem.OrderNumber}('{orderExternalDataItem.OrderId}').");
                                        // Inside the switch, continue jumps to the do-while
                                        // condition. exceptionMessage is empty there, so the retry
                                        // loop ends and the next order is taken. The same holds
                                        // for every continue below that is outside the inner close
                                        // loop.
                                        continue;
                                    }

                                    orderId = order.Id;

                                    // Deleted or closed orders get no payment; their stored data
                                    // is removed via DeleteOrderInfo and the next order is taken.
                                    if (order.Status == OrderStatus.Deleted)
                                    {
                                        PluginContext.Log.Info("The order was previously deleted. Deleting order external data.");
                                        OrderExternalDataHelper.DeleteOrderInfo(orderId);
                                        continue;
                                    }

                                    if (order.Status == OrderStatus.Closed)
                                    {
                                        PluginContext.Log.Info("The order was previously closed. Deleting order external data.");
                                        OrderExternalDataHelper.DeleteOrderInfo(orderId);
                                        continue;
                                    }

                                    // The paid amount is the sum of the invoice lines' prices, so
                                    // lines of 300 and 200 give 500. This amount, not the order
                                    // total, is what gets recorded as the payment.
                                    var resultSum = data.Lines.Sum(x => x.Price);

                                    // Delivery orders get a preliminary payment and may be moved
                                    // to delivered and closed; every other order gets a regular
                                    // payment item and is paid at once.
                                    if (order is IDeliveryOrder)
                                    {
                                        #region Для доставок

                                        // With RemovePrepays on, every existing payment is removed
                                        // first, and a single RCPay payment of resultSum is added
                                        // afterwards even if some deletes failed.
                                        if (order.Payments != null && order.Payments.Count > 0 && RCPayPlugin.RemovePrepays)
                                        {
                                            PluginContext.Log.Info($"Deleting order payments({order.Payments.Count})");
                                            // foreach walks the Payments list read before the
                                            // first delete. Reassigning order below only changes
                                            // which order object the next delete call receives.
                                            foreach (var p in order.Payments)
                                            {
                                                try
                                                {
                                                    // The delete method is chosen by payment kind: first
                                                    // an external payment not yet processed or
                                                    // fiscalized externally, then a preliminary one,
                                                    // otherwise a regular payment item.
                                                    if (p.IsExternal && !p.IsProcessedExternally && !p.IsFiscalizedExternally)
                                                        PluginContext.Operations.DeleteExternalPaymentItem(p, order, _credentials);
                                                    else if (p.IsPreliminary)
                                                        PluginContext.Operations.DeletePreliminaryPaymentItem(p, order as IDeliveryOrder, _credentials);
                                                    else
                                                        PluginContext.Operations.DeletePaymentItem(p, order, _credentials);

                                                    // Re-read after each delete so the next call gets
                                                    // the order as it now stands.
                                                    order = PluginContext.Operations.GetOrderById(order.Id);
                                                    PluginContext.Log.Info($"Deleted payment {p.Sum} ({p.Type.Name})");
                                                }
                                                catch (Exception ex)
                                                {
                                                    // The edit-session-in-use error is rethrown so it
                                                    // reaches the catch around the attempt and makes the
                                                    // whole attempt repeat after 3 seconds. Any other
                                                    // delete failure is logged and shown to the user,
                                                    // and the loop goes on with the next payment.
                                                    if (ex.Message.Contains("One or more objects used in edit session are already in use"))
                                                        throw new Exception(ex.Message);

                                                    PluginContext.Log.Error($"Can not delete payment {p.Sum} ({p.Type.Name}) - {ex}");
                                                    PluginContext.Operations.AddErrorMessage($"В заказе №{order.Number} содержится проведенная оплата", "SBPRCPay");
                                                }
                                            }

                                            PluginContext.Operations.AddPreliminaryPaymentItem(resultSum, null, RCPayPlugin.RCPayPaymentType, order as IDeliveryOrder, _credentials);
                                            PluginContext.Log.Info($"Payment added  {resultSum} ({RCPayPlugin.RCPayPaymentType.Name})");
                                        }
                                        else
                                        {
                                            // With null Payments the ?. yields null, so a new
                                            // payment is added.
                                            var payment = order.Payments?.FirstOrDefault(p => p.Type.Id == RCPayPlugin.RCPayPaymentType.Id);
                                            if (payment != null)
                                            {
                                                // If the existing QR payment already equals the
                                                // order total, it is left as is. Otherwise it is set
                                                // to the paid invoice amount, which a pass that sees
                                                // the invoice again must not add a second time.
                                                if (order.ResultSum == payment.Sum)
                                                    PluginContext.Log.Info("Payment \"" + RCPayPlugin.RCPayPaymentType.Name + "\" sum =  order.ResultSum");
                                                else
                                                {
                                                    PluginContext.Operations.ChangePaymentItemSum(resultSum, paymentItem: payment,
                                                        order: order, credentials: _credentials);
                                                    PluginContext.Log.Info($"Payment \"{RCPayPlugin.RCPayPaymentType.Name}\" changed sum to {resultSum}");
                                                }
                                            }
                                            else
                                            {
                                                PluginContext.Operations.AddPreliminaryPaymentItem(resultSum, null, RCPayPlugin.RCPayPaymentType, order as IDeliveryOrder, _credentials);
                                                PluginContext.Log.Info($"Payment added  {resultSum} ({RCPayPlugin.RCPayPaymentType.Name})");
                                            }
                                        }

                                        // Re-read so the checks below see the order after its
                                        // payments were changed.
                                        order = PluginContext.Operations.GetOrderById(orderId);
                                        // Only a delivery-service order with CloseDeliveryOrder on
                                        // is moved through delivery statuses here. Any other
                                        // service type, or a disabled setting, goes to PayOrder
                                        // instead.
                                        if (order is IDeliveryOrder od &&
                                            order.OrderType.OrderServiceType == OrderServiceTypes.Delivery && Settings.Default.CloseDeliveryOrder)
                                        {
                                            // These checks rely on the order of the DeliveryStatus
                                            // enum. Before OnWay only a warning is shown, and the
                                            // close step further down is skipped as well.
                                            if (od.DeliveryStatus < Resto.Front.Api.Data.Brd.DeliveryStatus.OnWay)
                                            {
                                                PluginContext.Operations.AddWarningMessage($"Не могу перевести заказ №{order.Number} в статус \"Доставлен\"\nПереведите заказ в статус \"Отправлен\"", "SBPRCPay");
                                            }

                                            if (od.DeliveryStatus == Resto.Front.Api.Data.Brd.DeliveryStatus.OnWay)
                                            {
                                                // The delivered status and the actual delivery time
                                                // are set in one edit session and submitted together
                                                // with the PIN credentials.
                                                var session = PluginContext.Operations.CreateEditSession();
                                                session.SetDeliveryDelivered(od);
                                                session.ChangeDeliveryActualDeliverTime(DateTime.Now, od);

                                                PluginContext.Operations.SubmitChanges(_credentials, session);
                                                PluginContext.Log.Info("Order status changed to delivered");
                                            }

                                            // Past Delivered, the order is finished or canceled,
                                            // as the warning says, and its stored invoice data is
                                            // removed.
                                            if (od.DeliveryStatus > Resto.Front.Api.Data.Brd.DeliveryStatus.Delivered)
                                            {
                                                PluginContext.Operations.AddWarningMessage($"Не могу перевести заказ №{order.Number} в статус \"Доставлен\".\nЗаказ закрыт или отменен", "SBPRCPay");
                                                PluginContext.Log.Info($"Deleting order #{orderNumber} external data. Order status = {od.DeliveryStatus}");
                                                OrderExternalDataHelper.DeleteOrderInfo(orderId);
                                            }
                                        }
                                        else
                                        {
                                            // PayOrder's error handling mirrors the delete loop:
                                            // the busy-session error restarts the attempt, and
                                            // other errors are only logged.
                                            order = PluginContext.Operations.GetOrderById(orderId);
                                            try
                                            {
                                                PluginContext.Operations.PayOrder(_credentials, order, null);
                                                PluginContext.Log.Info("Order is paied");
                                            }
                                            catch (Exception ex)
                                            {
                                                if (ex.Message.Contains("One or more objects used in edit session are already in use"))
                                                    throw new Exception(ex.Message);

                                                PluginContext.Log.Error($"{ex}");
                                            }
                                        }

                                        #endregion
                                    }
                                    else
                                    {
                                        #region Для остальных заказов

                                        if (order.Payments != null && order.Payments.Count > 0 && RCPayPlugin.RemovePrepays)
                                        {
                                            PluginContext.Log.Info($"Deleting order payments({order.Payments.Count})");
                                            foreach (var p in order.Payments)
                                            {
                                                try
                                                {
                                                    if (p.IsExternal && !p.IsProcessedExternally && !p.IsFiscalizedExternally)
                                                        PluginContext.Operations.DeleteExternalPaymentItem(p, order, _credentials);
                                                    else if (p.IsPreliminary)
                                                        PluginContext.Operations.DeletePreliminaryPaymentItem(p, order as IDeliveryOrder, _credentials);
                                                    else
                                                        PluginContext.Operations.DeletePaymentItem(p, order, _credentials);

                                                    order = PluginContext.Operations.GetOrderById(order.Id);
                                                    PluginContext.Log.Info($"Deleted payment {p.Sum} ({p.Type.Name})");
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Same handling as in the delivery branch: the
                                                    // busy-session error restarts the attempt, and other
                                                    // failures are reported and skipped.
                                                    if (ex.Message.Contains("One or more objects used in edit session are already in use"))
                                                        throw new Exception(ex.Message);

                                                    PluginContext.Log.Error($"Can not delete payment {p.Sum} ({p.Type.Name})\n{ex}");
                                                    PluginContext.Operations.AddErrorMessage($"В заказе №{order.Number} содержится проведенная оплата", "SBPRCPay");
                                                }
                                            }

                                            // Non-delivery orders get a regular payment item
                                            // rather than a preliminary one.
                                            PluginContext.Operations.AddPaymentItem(resultSum, null, RCPayPlugin.RCPayPaymentType, order, _credentials);
                                            PluginContext.Log.Info($"Payment added  {resultSum} ({RCPayPlugin.RCPayPaymentType.Name})");
                                        }
                                        else
                                        {
                                            var payment = order.Payments.FirstOrDefault(p => p.Type.Id == RCPayPlugin.RCPayPaymentType.Id);
                                            if (payment != null)
                                            {
                                                if (order.ResultSum == payment.Sum)
                                                    PluginContext.Log.Info("Payment \"" + RCPayPlugin.RCPayPaymentType.Name + "\" sum =  order.ResultSum");
                                                else
                                                {
                                                    PluginContext.Operations.ChangePaymentItemSum(resultSum, paymentItem: payment,
                                                        order: order, credentials: _credentials);
                                                    PluginContext.Log.Info($"Payment \"{RCPayPlugin.RCPayPaymentType.Name}\" changed sum to {resultSum}");
                                                }
                                            }
                                            else
                                            {
                                                PluginContext.Operations.AddPaymentItem(resultSum, null, RCPayPlugin.RCPayPaymentType, order, _credentials);
                                                PluginContext.Log.Info($"Payment added  {resultSum} ({RCPayPlugin.RCPayPaymentType.Name})");
                                            }
                                        }

                                        // Re-read so PayOrder gets the order with its new payment.
                                        order = PluginContext.Operations.GetOrderById(orderId);
                                        try
                                        {
                                            PluginContext.Operations.PayOrder(_credentials, order, null);
                                            PluginContext.Log.Info("Order is paied");
                                        }
                                        catch (Exception ex)
                                        {
                                            if (ex.Message.Contains("One or more objects used in edit session are already in use"))
                                                throw new Exception(ex.Message);

                                            PluginContext.Log.Error($"{ex}");
                                        }


                                        #endregion
                                    }

                                    #region Закрываем заказ в доставке

                                    // Cloud closing runs after the delivery was marked delivered,
                                    // so not for one that is not yet on the way. It is the only
                                    // place that uses _transportApiClient, which exists only when
                                    // CloseDeliveryOrder is on.
                                    if (order is IDeliveryOrder && order.OrderType.OrderServiceType == OrderServiceTypes.Delivery && Settings.Default.CloseDeliveryOrder
                                        && (order as IDeliveryOrder).DeliveryStatus >= Resto.Front.Api.Data.Brd.DeliveryStatus.OnWay)
                                    {
                                        PluginContext.Log.Info("Closing order by apiTransport.");
                                        // The delivery's DeliveryId is sent, and the reply's
                                        // CorrelationId is then polled. A null reply means a
                                        // non-OK HTTP status, already logged by the client, and it
                                        // ends work on this order.
                                        var response = _transportApiClient.CloseDeliveryOrderByID((order as IDeliveryOrder).DeliveryId);
                                        if (response == null)
                                            continue;

                                        // Polls at most 10 times. "InProgress" waits a second and
                                        // polls again, "Error" logs and stops, and any other state
                                        // is taken as closed. A null status counts as an attempt
                                        // and is polled again at once, since continue in a
                                        // do-while goes straight to the count check. Ten
                                        // InProgress replies end the loop after about 10 seconds
                                        // with nothing further logged.
                                        int closeOrdercount = 0;
                                        do
                                        {
                                            closeOrdercount++;
                                            StatusResponse statusResponse = _transportApiClient.CheckOrdersStatus(response.CorrelationId);
                                            if (statusResponse == null)
                                            {
                                                PluginContext.Log.Warn("Cannot close order - check status return null");
                                                continue;
                                            }
                                            if (statusResponse.State == "Error")
                                            {
                                                PluginContext.Log.Warn("Cannot close order - " + statusResponse.Exception.Message);
                                                break;
                                            }
                                            if (statusResponse.State == "InProgress")
                                            {
                                                PluginContext.Log.Warn("Operations statis is inProgress - " + JsonConvert.SerializeObject(statusResponse));
                                                Thread.Sleep(1000);
                                            }
                                            else
                                            {
                                                PluginContext.Log.Info("Closed.");
                                                break;
                                            }
                                        }
                                        while (closeOrdercount < 10);
                                    }

                                    #endregion

                                    break;
                                case "canceled":
                                // Это просрочено установка - время действия QR-кода истекло
                                case "expired":
                                    // Uses the id from the stored data, since orderId is only set
                                    // in the paid case; an empty id skips the delete.
                                    orderId = orderExternalDataItem.OrderId;
                                    if (orderId != Guid.Empty)
                                    {
                                        PluginContext.Log.Info($"Deleting order #{orderNumber} external data.");
                                        OrderExternalDataHelper.DeleteOrderInfo(orderId);
                                    }
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Known messages are turned into instructions for the operator, and
                            // the edit-session message also drives the retry condition below.
                            exceptionMessage = ex.Message;

                            if (exceptionMessage.Contains("Can deliver only if delivery is OnWay"))
                                PluginContext.Operations.AddErrorMessage($"Не могу добавить внешний платеж СБП, необходимо сменить статус заказа №{orderNumber} на \"Отправлен\"", "SBPRCPay");
                            else if (exceptionMessage.Contains("У Вас не открыта личная смена."))
                                PluginContext.Operations.AddErrorMessage($"Необходимо открыть личную смену у пользователя с пинкодом '{Settings.Default.iikoUserPin}'", "SBPRCPay");
                            else if (exceptionMessage.Contains("One or more objects used in edit session are already in use"))
                                PluginContext.Operations.AddErrorMessage($"Не могу добавить внешний платеж СБП, необходимо выйти из-за заказа №{orderNumber}", "SBPRCPay");
                            else
                                PluginContext.Operations.AddErrorMessage($"{exceptionMessage}", "SBPRCPay");

                            PluginContext.Log.Error($"{ex}");
                        }
                    }
                    while (exceptionMessage.Contains("One or more objects used in edit session are already in use"));
                }
            }
            catch (Exception ex)
            {
                // Catches what escapes the per-order attempt, such as a failed list read or status
                // request; the remaining orders are not checked in this pass.
                PluginContext.Log.Error($"{ex}");
            }
            finally
            {
                _isWorking = false;
            }
        }

        #endregion
    }
}
