/*
 * Checks how the plug-in reacts to order events from the front. An order closed or deleted without
 * an RCPay payment loses its stored invoice. A refund storns an order, so it gets no QR until a
 * cafe session closes. The payment processor refuses direct payment and preliminary editing.
 */
using System;
using System.Linq;
using System.Threading;
using Get.Plugin.RCPay;
using Resto.Front.Api.Data.Orders;
using Xunit;
using static Tests.Plugin;

namespace Tests
{
    public class HostEventTests
    {
        [Fact]
        public void OrderClosedOrDeletedOutsideRCPayLosesItsInvoice() => Isolated(() =>
        {
            var host = NewHost().Start();
            foreach (var command in new[] { "order courier a 100 1", "order courier b 100 1", "order courier c 100 1", "order courier d 100 1", "order courier e 100 1", "bill 5" })
                host.Do(command);
            // Order 5 is closed by changing its status directly, then gets an RCPay payment a
            // second later. Its invoice is expected to survive.
            host.Front.Change(host.Front.OrderByNumber(5).Id, o => o.Status = OrderStatus.CLOSED);
            Thread.Sleep(1000);
            host.Front.AddPaymentItem(100, null, host.RCPayType, host.Front.OrderByNumber(5), host.Cashier);
            foreach (var command in new[] { "bill 1", "bill 2", "bill 3", "cash 1 100", "close 1" })
                host.Do(command);
            // Order 2 gets an RCPay payment before it closes, so its invoice stays. Order 1 closes
            // on cash and order 3 is deleted, so both of theirs go.
            host.Front.AddPaymentItem(100, null, host.RCPayType, host.Front.OrderByNumber(2), host.Cashier);
            foreach (var command in new[] { "close 2", "delete 3", "cash 4 100", "close 4" })
                host.Do(command);
            // The removal is awaited by polling, for at most 300 × 100 ms = 30 s.
            WaitFor(() => host.Invoice(1) == null && host.Invoice(3) == null, "invoices removed");
            Assert.NotNull(host.Invoice(2));
            Assert.NotNull(host.Invoice(5));
            Assert.Equal(2, host.Front.Lines.Count(l => l.Contains("INFO: Order closed not through RCPay")));
        });

        [Fact]
        public void RefundStornsOrderUntilCafeSessionCloses() => Isolated(() =>
        {
            var host = NewHost().Start();
            // Order 1 is partly paid in cash and then returned. A popup asking for a manual refund
            // in RCPay is expected, and the storned order gets no QR.
            foreach (var command in new[] { "order courier pizza 500 1", "cash 1 100", "return 1" })
                host.Do(command);
            Assert.True(host.Seen("popup: СПБ RCPay: Необходимо вручную произвести возврат средств в личном кабинете RCPay."));
            Assert.Null(host.Qr(1));
            Assert.True(host.Seen("warning: Невозможно сгенерировать QR для сторнированного заказа"));
            host.Do("order courier tea 50 1");
            host.Do("return 2");
            Assert.Null(host.Qr(2));
            // Closing the cafe session empties the list of storned orders.
            host.Do("session");
            Assert.Empty(RCPayPlugin.StornedOrders);

            // A return with no order number still shows a popup, the third in this test, and adds
            // nothing to the list.
            host.Do("return");
            Assert.Equal(3, host.Front.Lines.Count(l => l.StartsWith("popup:")));
            Assert.Empty(RCPayPlugin.StornedOrders);

            var processor = host.Front.Processors.Single();
            var order = host.Front.OrderByNumber(1);
            // Calling Pay directly is expected to throw, and preliminary editing is expected to be
            // refused.
            Assert.Throws<NotImplementedException>(() => processor.Pay(500, order, null, Guid.NewGuid(), null, host.Cashier, host.Front, null, host.Front, null));
            Assert.False(processor.OnPreliminaryPaymentEditing(order, null, host.Cashier, host.Front, null, host.Front, null));
        });
    }
}
